/*
 * Shows a three-page setup window (welcome, installing, finished) built from XAML parsed at
 * runtime. It installs the app by copying an embedded installer resource into a fresh temp folder,
 * checking its SHA-256 and running it silently into the chosen folder. The primary button drives
 * the flow: PrimaryClickAsync calls Install, which validates the folder with NormalizeDestination,
 * runs ExtractPayload and then RunInstaller on worker threads, and switches pages through
 * ShowPage. The busy flag and the cancellation source are shared with the Cancel button and the
 * Closing handler: during extraction both of them cancel, and once the installer process starts,
 * closing is refused. Main allows one instance per session through a named mutex, and its
 * --preview switch shows a page without installing anything.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Reflection;
using System.Threading.Tasks;

namespace ValleTia
{
    public class SetupWindow : Window
    {
        // SHA-256 of the embedded NSIS payload.
        const string PayloadHash = "66f1191dde06f63f4e968c9dabb0acdceaf3b0121a86e1763c32371d74b6c60a";

        /// <summary>
        /// When true, the buttons only switch pages and close the window; no file is written and no
        /// process is started.
        /// </summary>
        readonly bool preview;
        Grid welcome, installing, finished;
        TextBox destination;
        TextBlock status, progressText;
        ProgressBar progress;
        CheckBox shortcut, openAfter;
        Button primary, cancel;
        /// <summary>
        /// busy is true from the start of a validated install until it succeeds, fails or is
        /// cancelled. done is set only by ShowPage("finished") and turns the primary button into a
        /// finish-and-close action.
        /// </summary>
        bool busy, done;
        /// <summary>
        /// Non-null only while extraction can still be cancelled; Install disposes it and sets it
        /// to null before the installer process runs.
        /// </summary>
        CancellationTokenSource cancellation;
        /// <summary>
        /// installedDirectory holds the normalized target and is also read by RunInstaller and
        /// LaunchApp. temporaryDirectory is the extraction folder that CleanupTemporary deletes.
        /// </summary>
        string installedDirectory, temporaryDirectory;

        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

        /// <summary>
        /// A malformed color string makes ConvertFromString throw, so the literals passed here must
        /// be valid WPF color strings such as "#0E1519".
        /// </summary>
        static Brush Brush(string color)
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        }

        static T Element<T>(FrameworkElement root, string name) where T : class
        {
            return root.FindName(name) as T;
        }

        public SetupWindow(bool previewMode, string previewPage)
        {
            preview = previewMode;
            Title = "Velsaza de Cripto";
            Width = 450;
            Height = 610;
            MinWidth = 420;
            MinHeight = 580;
            ResizeMode = ResizeMode.CanMinimize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Brush("#0E1519");
            Foreground = Brush("#F4F5F6");
            FontFamily = new FontFamily("Segoe UI");

            // The UI is one XAML string assembled from these pieces and parsed below. The pieces
            // are only valid markup when concatenated in this order, because first opens the root
            // Grid and footer closes it.
            string first = "<Grid xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>";
            // Both styles replace the default templates: buttons dim on hover and when disabled
            // and get an orange border when focused, and check boxes draw their own box with an
            // orange fill and a tick when checked.
            string controls = "<Grid.Resources>" +
              "<Style TargetType='Button'>" +
                "<Setter Property='Foreground' Value='#F4F5F6'/><Setter Property='Background' Value='#202A30'/><Setter Property='BorderBrush' Value='#3A474F'/><Setter Property='BorderThickness' Value='1'/><Setter Property='Height' Value='42'/><Setter Property='FontSize' Value='13'/><Setter Property='Padding' Value='18,0'/><Setter Property='Cursor' Value='Hand'/>" +
                "<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'><Border x:Name='Border' CornerRadius='7' BorderThickness='{TemplateBinding BorderThickness}' BorderBrush='{TemplateBinding BorderBrush}' Background='{TemplateBinding Background}'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Border' Property='Opacity' Value='0.85'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter TargetName='Border' Property='Opacity' Value='0.4'/></Trigger><Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Border' Property='BorderBrush' Value='#FF7900'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter>" +
              "</Style>" +
              "<Style TargetType='CheckBox'><Setter Property='Foreground' Value='#D2D9DE'/><Setter Property='FontSize' Value='12'/><Setter Property='Cursor' Value='Hand'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='CheckBox'><StackPanel Orientation='Horizontal'><Border x:Name='Box' Width='17' Height='17' Background='#19232A' BorderBrush='#52616B' BorderThickness='1' CornerRadius='4'><TextBlock x:Name='Tick' Text='✓' Foreground='#0E1519' FontWeight='Bold' Visibility='Collapsed' HorizontalAlignment='Center' VerticalAlignment='Center' Margin='0,-2,0,0'/></Border><ContentPresenter Margin='9,0,0,0' VerticalAlignment='Center'/></StackPanel><ControlTemplate.Triggers><Trigger Property='IsChecked' Value='True'><Setter TargetName='Box' Property='Background' Value='#FF7900'/><Setter TargetName='Box' Property='BorderBrush' Value='#FF7900'/><Setter TargetName='Tick' Property='Visibility' Value='Visible'/></Trigger><Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Box' Property='BorderBrush' Value='White'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>" +
            "</Grid.Resources>";
            // Three rows: a 130-pixel logo header, the page area taking the remaining height, and
            // a 79-pixel footer for the two buttons.
            string header = "<Grid.RowDefinitions><RowDefinition Height='130'/><RowDefinition Height='*'/><RowDefinition Height='79'/></Grid.RowDefinitions>" +
              "<Image x:Name='Logo' Width='248' Height='68' Stretch='Uniform' HorizontalAlignment='Center' VerticalAlignment='Center'/>";
            string welcomeText = "<TextBlock Text='Bem-vindo' FontSize='29' FontWeight='SemiBold' Margin='0,0,0,10'/><TextBlock Text='Instale o Velsaza de Cripto no seu computador.' TextWrapping='Wrap' FontSize='15' Foreground='#A7B0B7' LineHeight='23' Margin='0,0,0,30'/><TextBlock Text='Pasta de instalação' FontSize='12' Margin='0,0,0,9'/><Border BorderBrush='#3A474F' BorderThickness='1' CornerRadius='6' Background='#121C22'><Grid><Grid.ColumnDefinitions><ColumnDefinition Width='*'/><ColumnDefinition Width='44'/></Grid.ColumnDefinitions><TextBox x:Name='Destination' BorderThickness='0' Background='Transparent' Foreground='#D2D9DE' Padding='10,11' FontSize='11' VerticalContentAlignment='Center' ToolTip='Escolha uma pasta exclusiva para o Velsaza de Cripto'/><Button x:Name='Browse' Grid.Column='1' Content='…' FontSize='22' Padding='0' Height='40' ToolTip='Escolher pasta'/></Grid></Border><CheckBox x:Name='Shortcut' IsChecked='True' Content='Criar atalho na área de trabalho' Margin='0,20,0,0'/>";
            // All three pages share row 1 and overlap, so exactly one of them should be Visible at
            // a time; ShowPage and the failure path in Install keep that true.
            string page = "<Grid Grid.Row='1' Margin='28,4,28,10'>" +
              "<Grid x:Name='Welcome'><StackPanel VerticalAlignment='Center'>" +
              welcomeText +
              "</StackPanel></Grid>" +
              "<Grid x:Name='Installing' Visibility='Collapsed'><StackPanel VerticalAlignment='Center'>" +
              "<TextBlock Text='Instalando' FontSize='29' FontWeight='SemiBold' Margin='0,0,0,12'/>" +
              "<TextBlock x:Name='Status' Text='Preparando os arquivos do aplicativo…' Foreground='#A7B0B7' TextWrapping='Wrap' FontSize='14' LineHeight='22' Margin='0,0,0,24'/>" +
              "<Grid><Grid.ColumnDefinitions><ColumnDefinition Width='*'/><ColumnDefinition Width='58'/></Grid.ColumnDefinitions>" +
              "<ProgressBar x:Name='Progress' Height='12' Maximum='100' Value='0' Foreground='#FF7900' Background='#202A30' BorderBrush='#3A474F'/>" +
              "<TextBlock x:Name='ProgressText' Grid.Column='1' Text='0%' TextAlignment='Right' Foreground='#A7B0B7' FontSize='12' VerticalAlignment='Center'/></Grid>" +
              "<TextBlock Text='Mantenha esta janela aberta até concluir.' Foreground='#82919C' FontSize='11' Margin='0,16,0,0'/></StackPanel></Grid>" +
              "<Grid x:Name='Finished' Visibility='Collapsed'><StackPanel VerticalAlignment='Center'>" +
              "<Border BorderBrush='#FF7900' BorderThickness='4' CornerRadius='40' Width='78' Height='78' HorizontalAlignment='Center' Margin='0,0,0,25'><TextBlock Text='✓' FontSize='46' Foreground='#FF7900' HorizontalAlignment='Center' VerticalAlignment='Center' Margin='0,-6,0,0'/></Border><TextBlock Text='Instalação concluída' FontSize='26' FontWeight='SemiBold' TextAlignment='Center' Margin='0,0,0,10'/>" +
              "<TextBlock Text='O Velsaza de Cripto está pronto para usar.' Foreground='#A7B0B7' FontSize='14' TextAlignment='Center' Margin='0,0,0,25'/>" +
              "<CheckBox x:Name='OpenAfter' IsChecked='True' Content='Abrir o aplicativo agora' HorizontalAlignment='Center'/></StackPanel></Grid></Grid>";
            string footer = "<Border Grid.Row='2' BorderThickness='0,1,0,0' BorderBrush='#29363E'><Grid Margin='22,18'><Grid.ColumnDefinitions><ColumnDefinition Width='*'/><ColumnDefinition Width='18'/><ColumnDefinition Width='*'/></Grid.ColumnDefinitions><Button x:Name='Cancel' Content='Cancelar'/><Button x:Name='Primary' Grid.Column='2' Content='Instalar' Background='#FF7900' BorderBrush='#FF7900' Foreground='#0E1519' FontWeight='SemiBold'/></Grid></Border></Grid>";

            string markup = first + controls + header + page + footer;
            // Each lookup below casts the result of FindName directly. A name missing from the
            // markup yields null, which only fails when that field is first used.
            Grid root = (Grid)XamlReader.Parse(markup);
            Content = root;
            welcome = (Grid)root.FindName("Welcome");
            installing = (Grid)root.FindName("Installing");
            finished = (Grid)root.FindName("Finished");
            destination = (TextBox)root.FindName("Destination");
            status = (TextBlock)root.FindName("Status");
            progressText = (TextBlock)root.FindName("ProgressText");
            progress = (ProgressBar)root.FindName("Progress");
            shortcut = (CheckBox)root.FindName("Shortcut");
            openAfter = (CheckBox)root.FindName("OpenAfter");
            primary = (Button)root.FindName("Primary");
            cancel = (Button)root.FindName("Cancel");

            // CacheOption OnLoad makes EndInit read the whole image at once, so the stream can be
            // disposed when this block ends. If the resource is missing, the stream is null,
            // EndInit fails and the constructor throws into Main's catch.
            using (Stream logoStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ValleTia.Logo"))
            {
                BitmapImage logo = new BitmapImage();
                logo.BeginInit();
                logo.CacheOption = BitmapCacheOption.OnLoad;
                logo.StreamSource = logoStream;
                logo.EndInit();
                logo.Freeze();
                Image logoImage = (Image)root.FindName("Logo");
                logoImage.Source = logo;
            }

            string programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
            string current = Path.Combine(programs, "lorrerel-desktop");
            string preferred = Path.Combine(programs, "Velsaza de Cripto");
            // An existing install in the lorrerel-desktop folder is preferred so it gets updated
            // in place; otherwise the new folder name is suggested.
            destination.Text = File.Exists(Path.Combine(current, "Velsaza de Cripto.exe")) ? current : preferred;
            Button browse = (Button)root.FindName("Browse");
            // The chosen folder goes through NormalizeDestination, so picking C:\Apps puts
            // C:\Apps\Velsaza de Cripto in the box. An invalid pick shows the error and leaves the
            // box unchanged.
            browse.Click += delegate
            {
                using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog())
                {
                    dialog.Description = "Escolha onde instalar o Velsaza de Cripto";
                    dialog.SelectedPath = destination.Text;
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        try { destination.Text = NormalizeDestination(dialog.SelectedPath); }
                        catch (Exception error) { MessageBox.Show(this, error.Message, "Pasta de instalação"); }
                    }
                }
            };
            primary.Click += async delegate { await PrimaryClickAsync(); };
            // Closes the window when idle or in preview. During extraction it only signals the
            // token, and Install then closes the window. While the installer process runs, the
            // button is disabled and cancellation is null, so nothing happens.
            cancel.Click += delegate
            {
                if (preview || !busy) Close();
                else if (cancellation != null) cancellation.Cancel();
            };
            // While busy, the window never closes directly. During extraction a close request
            // becomes a cancellation, and Install calls Close again after clearing busy. While the
            // installer runs, the request is simply refused.
            Closing += delegate(object sender, System.ComponentModel.CancelEventArgs e)
            {
                if (busy && cancellation == null) e.Cancel = true;
                else if (busy && cancellation != null) { cancellation.Cancel(); e.Cancel = true; }
            };
            SourceInitialized += delegate
            {
                // The return value is ignored and any exception is swallowed, so the window still
                // opens with the default title bar if this call fails.
                try { int enabled = 1; DwmSetWindowAttribute(new WindowInteropHelper(this).Handle, 20, ref enabled, Marshal.SizeOf(enabled)); }
                catch { }
            };

            if (preview)
            {
                Title = "Velsaza de Cripto · prévia";
                ShowPage(previewPage);
            }
        }

        /// <summary>
        /// Accepts only a local drive path of the form X:\, with no quote, CR, LF or NUL
        /// characters. Empty, blank or invalid input throws ArgumentException with a message for
        /// the user. A folder not named after the app (or lorrerel-desktop) gets an "Velsaza de
        /// Cripto" subfolder, so C:\Apps becomes C:\Apps\Velsaza de Cripto.
        /// </summary>
        static string NormalizeDestination(string input)
        {
            if (string.IsNullOrWhiteSpace(input) || input.IndexOfAny(new char[] { '"', '\r', '\n', '\0' }) >= 0)
                throw new ArgumentException("Escolha uma pasta válida para o Velsaza de Cripto.");
            string path = input.Trim();
            // The checks run on the trimmed text. "C:foo" fails because the third character must
            // be a backslash, and a network path such as \\server\share fails the drive-letter
            // check.
            if (!Path.IsPathRooted(path) || path.Length < 3 || path[1] != ':' || path[2] != '\\')
                throw new ArgumentException("Escolha uma pasta com o caminho completo em um disco local.");
            string full = Path.GetFullPath(path);
            string root = Path.GetPathRoot(full);
            // A trailing backslash is removed except at a drive root: "C:\Apps\" becomes
            // "C:\Apps", but "C:\" stays as it is. GetFileName then returns an empty name for the
            // root, so "C:\" becomes "C:\Velsaza de Cripto".
            if (full.Length > root.Length) full = full.TrimEnd(Path.DirectorySeparatorChar);
            if (full.StartsWith(@"\\", StringComparison.Ordinal)) throw new ArgumentException("Escolha uma pasta em um disco local.");
            string name = Path.GetFileName(full);
            if (!string.Equals(name, "Velsaza de Cripto", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(name, "lorrerel-desktop", StringComparison.OrdinalIgnoreCase)) full = Path.Combine(full, "Velsaza de Cripto");
            // The appended backslash makes the prefix match only paths inside the Windows folder.
            // For example, "C:\Windows" becomes "C:\Windows\Velsaza de Cripto" above and is
            // rejected here, while "C:\WindowsApps" is not caught.
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\') + "\\";
            if (full.StartsWith(windows, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Escolha uma pasta fora da pasta do Windows.");
            return full;
        }

        /// <summary>
        /// Any page name other than the three known ones hides all pages. When switching to
        /// finished, the primary button's visibility is left as it is, so Install makes it visible
        /// again before calling this.
        /// </summary>
        void ShowPage(string page)
        {
            welcome.Visibility = page == "welcome" ? Visibility.Visible : Visibility.Collapsed;
            installing.Visibility = page == "installing" ? Visibility.Visible : Visibility.Collapsed;
            finished.Visibility = page == "finished" ? Visibility.Visible : Visibility.Collapsed;
            if (page == "finished")
            {
                done = true;
                primary.Content = "Concluir";
                primary.IsEnabled = true;
                cancel.Visibility = Visibility.Collapsed;
            }
            else if (page == "installing")
            {
                primary.Visibility = Visibility.Collapsed;
                if (preview) { progress.Value = 62; progressText.Text = "62%"; }
            }
        }

        /// <summary>
        /// The install proceeds in order: normalize the folder, extract and verify the payload, run
        /// the installer, then check the result. Every exit path except a bad folder passes through
        /// the finally block that deletes the temp folder.
        /// </summary>
        async Task Install()
        {
            try
            {
                installedDirectory = NormalizeDestination(destination.Text);
                destination.Text = installedDirectory;
            }
            catch (Exception error)
            {
                MessageBox.Show(this, error.Message, "Pasta de instalação", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // busy is set only after validation succeeds, so a rejected folder leaves the window
            // idle and closable.
            busy = true;
            cancellation = new CancellationTokenSource();
            CancellationToken token = cancellation.Token;
            // The check box is read here on the UI thread, because the worker tasks below must not
            // touch WPF controls.
            bool createShortcut = shortcut.IsChecked == true;
            ShowPage("installing");
            try
            {
                // The "N" format gives 32 hex digits with no dashes; CleanupTemporary checks for
                // exactly that name length before deleting anything.
                temporaryDirectory = Path.Combine(Path.GetTempPath(), "Velsaza-de-Cripto-Setup-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(temporaryDirectory);
                string installer = Path.Combine(temporaryDirectory, "install.exe");
                await Task.Run(() => ExtractPayload(installer, token));
                // This catches a cancellation that arrives after ExtractPayload's last in-loop
                // check.
                token.ThrowIfCancellationRequested();
                // From here on, neither the Cancel button nor closing the window can stop the
                // installer process.
                cancellation.Dispose();
                cancellation = null;
                status.Text = "Instalando o Velsaza de Cripto e criando os atalhos…";
                // The installer process reports no progress, so the bar switches to indeterminate
                // and the percentage is cleared.
                progress.IsIndeterminate = true;
                progressText.Text = "";
                cancel.IsEnabled = false;
                int exitCode = await Task.Run(() => RunInstaller(installer, createShortcut));
                // Success requires both a zero exit code and the app's executable in the target
                // folder; otherwise the IOException message is shown to the user.
                if (exitCode != 0 || !File.Exists(Path.Combine(installedDirectory, "Velsaza de Cripto.exe")))
                    throw new IOException("A instalação não foi concluída. Feche o aplicativo, confira a pasta e tente novamente.");
                busy = false;
                primary.Visibility = Visibility.Visible;
                ShowPage("finished");
            }
            catch (OperationCanceledException) { busy = false; Close(); }
            catch (Exception error)
            {
                busy = false;
                // A failure during extraction leaves the source alive, so it is disposed here.
                // After the installer has started, it is already null.
                if (cancellation != null) { cancellation.Dispose(); cancellation = null; }
                // Only IOException and InvalidDataException messages, which include the integrity
                // and not-completed messages thrown in this class, reach the user; any other error
                // gets a generic text.
                MessageBox.Show(this, error is IOException || error is InvalidDataException
                    ? error.Message : "Não foi possível concluir a instalação. Confira a pasta e tente novamente.", "Velsaza de Cripto", MessageBoxButton.OK, MessageBoxImage.Error);
                // Returns to the welcome page by setting visibility directly. ShowPage is not used
                // here, so done stays false and the primary button keeps starting an install. The
                // installing page is reset too, so a retry shows the extraction progress again.
                status.Text = "Preparando os arquivos do aplicativo…";
                progress.IsIndeterminate = false;
                progress.Value = 0;
                progressText.Text = "0%";
                welcome.Visibility = Visibility.Visible;
                installing.Visibility = Visibility.Collapsed;
                primary.Visibility = Visibility.Visible;
                primary.IsEnabled = true;
                cancel.IsEnabled = true;
            }
            finally
            {
                // Runs after success, failure and cancellation alike, deleting the extracted
                // installer once its process has exited.
                CleanupTemporary();
            }
        }

        /// <summary>
        /// Runs on a worker thread and copies the resource in 1 MiB chunks. CreateNew throws if the
        /// file already exists, which a fresh GUID folder avoids.
        /// </summary>
        void ExtractPayload(string installer, CancellationToken token)
        {
            using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("ValleTia.Payload"))
            using (FileStream target = new FileStream(installer, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                byte[] buffer = new byte[1024 * 1024];
                long copied = 0;
                int count;
                while ((count = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    target.Write(buffer, 0, count);
                    copied += count;
                    // Progress is measured against source.Length, so the resource stream must
                    // report its length. For a 3 MiB payload, the first chunk gives 33.33, shown
                    // as "33%".
                    double percent = copied * 100d / source.Length;
                    // Invoke blocks the worker until the UI thread has applied each update, so
                    // progress messages never pile up.
                    Dispatcher.Invoke(new Action(() =>
                    {
                        progress.Value = percent;
                        progressText.Text = ((int)percent).ToString() + "%";
                    }));
                }
            }
            // The hash is computed over the file as written to disk after the writing stream is
            // closed. It is formatted as lowercase hex without dashes so an ordinal comparison
            // with PayloadHash works.
            using (SHA256 sha = SHA256.Create())
            using (FileStream written = File.OpenRead(installer))
            {
                string hash = BitConverter.ToString(sha.ComputeHash(written)).Replace("-", "").ToLowerInvariant();
                if (!string.Equals(hash, PayloadHash, StringComparison.Ordinal))
                    throw new InvalidDataException("O arquivo de instalação não passou na verificação de integridade. Baixe uma nova cópia.");
            }
        }

        int RunInstaller(string installer, bool createShortcut)
        {
            // /S requests a silent run. /D= is appended last and without quotes, so the whole
            // folder path, spaces included, runs to the end of the argument string;
            // NormalizeDestination keeps quotes and line breaks out of it.
            ProcessStartInfo start = new ProcessStartInfo(installer, "/S" + (createShortcut ? "" : " /NO_DESKTOP_SHORTCUT") + " /D=" + installedDirectory)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = temporaryDirectory
            };
            using (Process process = Process.Start(start))
            {
                // Blocks the worker thread until the installer exits; Install awaits this on
                // Task.Run so the UI stays responsive.
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        async Task PrimaryClickAsync()
        {
            // After a finished install, the primary button optionally launches the app and then
            // closes. In preview, nothing is launched.
            if (done)
            {
                if (!preview && openAfter.IsChecked == true) LaunchApp();
                Close();
                return;
            }
            if (preview) ShowPage("installing");
            else await Install();
        }

        void CleanupTemporary()
        {
            try
            {
                // Deletion is limited to a folder directly under the temp path whose name is the
                // prefix plus exactly 32 characters (24 + 32 = 56), which matches what Install
                // creates. All errors, such as locked files, are ignored.
                if (temporaryDirectory == null) return;
                string owned = Path.GetFullPath(Path.GetTempPath()).TrimEnd('\\') + @"\Velsaza-de-Cripto-Setup-";
                string full = Path.GetFullPath(temporaryDirectory);
                if (full.StartsWith(owned, StringComparison.OrdinalIgnoreCase) && Path.GetFileName(full).Length == "Velsaza-de-Cripto-Setup-".Length + 32)
                    Directory.Delete(full, true);
            }
            catch { }
        }

        void LaunchApp()
        {
            try
            {
                // UseShellExecute starts the executable through the shell with the install folder
                // as its working directory. Any failure falls back to a message instead of an
                // exception.
                Process.Start(new ProcessStartInfo(Path.Combine(installedDirectory, "Velsaza de Cripto.exe")) { WorkingDirectory = installedDirectory, UseShellExecute = true });
            }
            catch { MessageBox.Show(this, "Use o atalho Velsaza de Cripto na área de trabalho para abrir o aplicativo.", "Velsaza de Cripto"); }
        }

        [STAThread]
        public static int Main(string[] args)
        {
            // Preview needs exactly two arguments with a known page name. Any other arguments,
            // such as "--preview bogus", start the normal installer on the welcome page.
            bool previewMode = args.Length == 2 && args[0] == "--preview" && Array.IndexOf(new [] { "welcome", "installing", "finished" }, args[1]) >= 0;

            bool createdNew;
            // The mutex name is in the Local namespace, so the single-instance check applies
            // within the current session. The mutex is held until Run returns and the using block
            // disposes it.
            using (Mutex mutex = new Mutex(true, "Local\\ValleTia", out createdNew))
            {
                if (!createdNew) { MessageBox.Show("O instalador do Velsaza de Cripto já está aberto.", "Velsaza de Cripto"); return 1; }
                // Any exception from building the window or running the application is reported
                // with a generic message and exit code 1. A normal close returns 0, whatever the
                // install outcome was.
                try
                {
                    Application app = new Application();
                    app.Run(new SetupWindow(previewMode, previewMode ? args[1] : "welcome"));
                    return 0;
                }
                catch
                {
                    MessageBox.Show("Não foi possível abrir o instalador. Baixe uma nova cópia ou contate o suporte.", "Velsaza de Cripto");
                    return 1;
                }
            }
        }
    }
}
