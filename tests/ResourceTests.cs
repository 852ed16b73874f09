using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace ValleTia.Tests
{
    public class ResourceTests
    {
        // SetupWindow reads these two resources by name: the logo in its constructor and the
        // NSIS payload in ExtractPayload. WPF cannot run here, so the built exe is checked instead.
        [Fact]
        public void BuiltSetupHoldsTheLogoAndThePayload()
        {
            Assembly setup = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "ValleTia.exe"));
            byte[] logo = Read(setup, "ValleTia.Logo");
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, logo.Take(4).ToArray());
            Assert.NotEmpty(Read(setup, "ValleTia.Payload"));
        }

        static byte[] Read(Assembly assembly, string name)
        {
            using (Stream stream = assembly.GetManifestResourceStream(name))
            using (MemoryStream copy = new MemoryStream())
            {
                Assert.NotNull(stream);
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }
    }
}
