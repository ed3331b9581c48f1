/*
 * Holds one device configuration as bindable properties for a WPF window and moves it between the
 * form, .mfr files, a base64 link and the device. ToBlob packs the properties into a fixed binary
 * record and FromBlob unpacks it in the same order, turning threshold volts into ADC counts,
 * counter values into 20000000-based tick values and times into tenths. Device transfers go
 * through temp files handed to the external hid-script.exe helper, which runCMD starts, watches
 * and maps to an error message by exit code. Setters go through Change, whose post hooks keep
 * derived flags such as HasInput2 and Analog1 in step with the values they depend on. Commands
 * first call FocusedTextBoxUpdateSource so that an edit still sitting in a focused text box
 * reaches the properties before any blob is built.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MFRConfig.Properties;
using Microsoft.Win32;
using MFR_common;
using System.Linq;
using System.Reflection;
using System.Globalization;

namespace MFRConfig
{
    public class vmMFRconfig : INotifyPropertyChanged, INotifyPropertyChanging
    {
        /// <summary>
        /// TaskDone is set first so the busy flag starts cleared. Reset then loads the defaults,
        /// and because each default goes through a setter, the derived flags are computed here as
        /// well.
        /// </summary>
        public vmMFRconfig()
        {
            TaskDone = true;
            Reset();
        }

        /// <summary>
        /// The order matters. Z_type is assigned before Out1_funktion, so SyncInput2Possible runs
        /// while Out1_funktion is still 0 and cannot override the later default of 2. Out1_funktion
        /// = 2 then recomputes HasInput2 (true, since Z_type 2 makes Input2Possible true) and
        /// HasInput1. Out1_output_funktion = 0 equals the field's default, so SyncHasImpulse does
        /// not run and HasImpulse keeps its false default.
        /// </summary>
        private void Reset()
        {
            Device_id = 47;
            Connector = 1;
            R_type = 1;
            Z_type = 2;
            I_type = 8;
            // In1_funktion and In2_funktion start at 255 in their field initializers, so these
            // assignments of 0 count as changes and run SyncAnalog1 and SyncAnalog2, which set
            // Digital1 and Digital2.
            In1_funktion = 0;
            In2_funktion = 0;
            Measure_range = 1;
            In1_threshold_value_on_range1 = 12.0;
            In2_threshold_value_on_range1 = 12.0;
            In1_threshold_value_on_range2 = 24.0;
            In2_threshold_value_on_range2 = 24.0;
            In1_threshold_value_off_range1 = 9.0;
            In2_threshold_value_off_range1 = 9.0;
            In1_threshold_value_off_range2 = 18.0;
            In2_threshold_value_off_range2 = 18.0;
            In1_counter_value_up = 500;
            In1_counter_value_down = 400;
            In1_pwm_value_up = 15;
            In1_pwm_value_down = 10;
            In1_pwm_clock_prescaler = 0;
            Debounce1 = 10;
            Debounce2 = 10;
            Out1_funktion = 2;
            Out1_output_funktion = 0;
            Out1_delay = 0.0;
            Out1_falling_delay = 0.0;
            Out1_impulse_time_on_high = 0.0;
            Out1_impulse_time_on_low = 0.0;
            Out1_impulses_on = 0;
            Out1_impulse_time_off_high = 0.0;
            Out1_impulse_time_off_low = 0.0;
            Out1_impulses_off = 0;
            Out1_impuls_condition = 0;
            Out1_retriggerable = 0;
            Rw_protection = 0;
        }

        /// <summary>
        /// False while runCMD has the helper running and true otherwise; it is raised through
        /// Change so bindings can follow it.
        /// </summary>
        private        bool          _taskDone;
        public bool TaskDone { get { return _taskDone; } set { Change(ref _taskDone, value); } }

        /// <summary>
        /// Each Path.GetTempFileName call creates an empty temp file when the view model is built.
        /// file_out is the transfer file: cmdFlash writes the blob into it before export, and
        /// cmdRead has the helper export into it and then parses it.
        /// </summary>
        private string file_out = Path.GetTempFileName();
        private string file_in = Path.GetTempFileName();
        private string file_in2 = Path.GetTempFileName();
        private string file_in3 = Path.GetTempFileName();

        
        #region COMMANDS
        /// <summary>
        /// Path of the last opened or saved .mfr file. Once it is set, Save writes there without
        /// asking, and Open replaces it.
        /// </summary>
        private string io_path;

        private ICommand _firmware;

        /// <summary>
        /// The command is created on first access and the same instance is returned on every later
        /// get.
        /// </summary>
        public ICommand Firmware { get { return _firmware ?? (_firmware = RelayCommand.From(cmdFirmware)); } }

        /// <summary>
        /// Lets the user pick a file and passes its path, with backslashes turned into forward
        /// slashes, to the helper as WR_FLASH. The info box appears only when runCMD returns true;
        /// failures are already reported inside runCMD.
        /// </summary>
        async private void cmdFirmware()
        {
            FocusedTextBoxUpdateSource();

            OpenFileDialog op = new OpenFileDialog();
            if (op.ShowDialog() == true)
            {
                if (await runCMD(new string[] { "-a\"WR_FLASH=" + op.FileName.Replace('\\', '/') + "\"" }))
                {
                    MessageBox.Show("Software successfully transferred!", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        private ICommand _web;

        public ICommand Web { get { return _web ?? (_web = RelayCommand.From(cmdWeb)); } }
               
        /// <summary>
        /// Opens res.strings.web_url followed by the normalized blob as base64, percent-escaped so
        /// that '+', '/' and '=' survive in the URL. Any failure, including one from Process.Start,
        /// is swallowed and nothing is shown.
        /// </summary>
        private void cmdWeb()
        {
            FocusedTextBoxUpdateSource();
            try
            {
                Process.Start(res.strings.web_url + Uri.EscapeDataString(Convert.ToBase64String(MFR_common.MFR_common.normalize(ToBlob()))));
            }
            catch (Exception)
            {}
        }

        private ICommand _url;
        
        public ICommand URL { get { return _url ?? (_url = RelayCommand.From(cmdURL)); } }

        /// <summary>
        /// Reverse of cmdWeb: only the query part of the entered URL is used. Leading '?'
        /// characters are stripped, and the rest is unescaped, base64-decoded and normalized before
        /// FromBlob. A malformed URL or base64 text throws and is ignored, leaving the settings
        /// unchanged.
        /// </summary>
        private void cmdURL()
        {
            FocusedTextBoxUpdateSource();
            Popup pop = new Popup("Please enter a URL:", "");
            if (pop.ShowDialog() == true)
            {
                try
                {
                    var uri = new Uri(pop.Answer);
                    string base64 = Uri.UnescapeDataString(uri.Query.TrimStart(new char[] { '?' }));
                    FromBlob(MFR_common.MFR_common.normalize(Convert.FromBase64String(base64)));
                }
                catch (Exception)
                { }
            }
        }

        private ICommand _saveTo;

        public ICommand SaveTo { get { return _saveTo ?? (_saveTo = RelayCommand.From(cmdSaveTo)); } }

        /// <summary>
        /// Always asks for a target. If the dialog is cancelled but an earlier path exists, the
        /// blob is still written to that earlier path; nothing is written when no path has ever
        /// been chosen.
        /// </summary>
        private void cmdSaveTo()
        {
            FocusedTextBoxUpdateSource();
            SaveFileDialog sf = new SaveFileDialog();
            sf.Filter = "MFR File|*.mfr";
            if (sf.ShowDialog() == true)
            {
                io_path = sf.FileName;
            }

            if (!string.IsNullOrEmpty(io_path))
            {
                File.WriteAllBytes(io_path, ToBlob());
            }
        }

        private ICommand _save;

        public ICommand Save { get { return _save ?? (_save = RelayCommand.From(cmdSave)); } }

        /// <summary>
        /// Asks only when no path is known yet, so after Open or a first save, Save silently
        /// overwrites that same file.
        /// </summary>
        private void cmdSave()
        {
            FocusedTextBoxUpdateSource();
            if (string.IsNullOrEmpty(io_path))
            {
                SaveFileDialog sf = new SaveFileDialog();
                sf.Filter = "MFR File|*.mfr";
                if (sf.ShowDialog() == true)
                {
                    io_path = sf.FileName;
                }
            }

            if (!string.IsNullOrEmpty(io_path))
            {
                File.WriteAllBytes(io_path, ToBlob());
            }
        }

        private ICommand _open;

        public ICommand Open { get { return _open ?? (_open = RelayCommand.From(cmdOpen)); } }

        /// <summary>
        /// The chosen path becomes io_path before loading, so a later Save writes back to it. If
        /// the file is shorter than the record, the settings stay unchanged but io_path has still
        /// moved to the new file.
        /// </summary>
        private void cmdOpen()
        {
            FocusedTextBoxUpdateSource();
            OpenFileDialog op = new OpenFileDialog();
            op.Filter = "MFR File|*.mfr";
            if (op.ShowDialog() == true)
            {
                io_path = op.FileName;
                FromBlob(File.ReadAllBytes(io_path));
            }
        }

        private ICommand _cmdFlash;

        public ICommand CmdFlash { get { return _cmdFlash ?? (_cmdFlash = RelayCommand.From(cmdFlash, CanRead)); } }

        /// <summary>
        /// Writes the current blob to file_out and asks the helper to export it with WR_EXPORT. The
        /// same file is overwritten on each flash and kept afterwards.
        /// </summary>
        async private void cmdFlash()
        {
            FocusedTextBoxUpdateSource();
            File.WriteAllBytes(file_out, ToBlob());
            if (await runCMD(new string[] { "-a\"WR_EXPORT=" + file_out.Replace('\\', '/') + "\""}))
            {
                MessageBox.Show("Software successfully transferred!", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private ICommand _cmdRead;

        public ICommand CmdRead { get { return _cmdRead ?? (_cmdRead = RelayCommand.From(cmdRead, CanRead)); } }

        private ICommand _cmdChangeLang;
        /// <summary>
        /// RelayCommand.From&lt;object&gt; passes the command parameter through, which
        /// cmdChangeLang reads as a culture name string.
        /// </summary>
        public ICommand CmdChangeLang { get { return _cmdChangeLang ?? (_cmdChangeLang = RelayCommand.From<object>(cmdChangeLang)); } }

        /// <summary>
        /// Applies the culture to the current thread, stores it in the settings and calls
        /// Program.Restart. A name that CultureInfo rejects, or a parameter that is not a string,
        /// throws before anything is saved.
        /// </summary>
        private void cmdChangeLang(object newLang)
        {
            CultureInfo new_ci = new CultureInfo(newLang as string);
            Thread.CurrentThread.CurrentUICulture = new_ci;
            Settings.Default.lang = new_ci;
            Settings.Default.Save();
            Program.Restart();
        }


        private ICommand _cmdDebug;
        public ICommand CmdDebug { get { return _cmdDebug ?? (_cmdDebug = RelayCommand.From(cmdDebug)); } }
        /// <summary>
        /// These three values feed calcV and rev_calcV. Rh is the resistance that rq is added to in
        /// the divider ratio, 2 to the power of bit (1024) is the number of ADC steps, and samples
        /// scales each count by 4.
        /// </summary>
        static double Rh = 30;
        static double bit = 10;
        static double samples = 4;
        /// <summary>
        /// Maps a prescaler code to its divisor: codes 0 to 7 give 1, 2, 4, 8, 16, 64, 256 and
        /// 1024, and any other code falls back to 1. ToBlob and FromBlob use it in the counter
        /// conversion.
        /// </summary>
        static ushort prescaler_lu(ushort val)
        {
            switch (val)
            {
                case 0:
                    return 1;
                case 1:
                    return 2;
                case 2:
                    return 4;
                case 3:
                    return 8;
                case 4:
                    return 16;
                case 5:
                    return 64;
                case 6:
                    return 256;
                case 7:
                    return 1024;
                default:
                    return 1;
            }
        }
        /// <summary>
        /// Converts a threshold voltage to the ADC count stored in the blob. rq is 6 for fac 30 and
        /// 15 otherwise, the divider ratio is rq/(Rh+rq), and one step is reff/1024 divided by that
        /// ratio. Example: 12.0 V with fac 15 and R_type 1 gives a ratio of 1/3 and a step of
        /// 0.0143555 V; 12/step = 835.9, times 4 is 3343.7, rounded to 3344. The result is capped
        /// at 4092.
        /// </summary>
        static ushort calcV(double vin, ushort fac, ushort r_type)
        {
            double rq = (fac == 30) ? 6 : 15;
            double reff = (r_type == 1) ? 4.9 : 5.2;
            return Math.Min((ushort)Math.Round(samples * (vin / (reff / Math.Pow(2, bit) / (rq / (Rh + rq))))), (ushort)4092);
        }
        /// <summary>
        /// Inverse of calcV, rounded to one decimal. Example: 3344 with fac 15 and R_type 1 gives
        /// 836 steps of 0.0143555 V = 12.0011, shown as 12.0. With fac 30 the ratio is 1/6, so the
        /// same count 3344 stands for 24.0 V.
        /// </summary>
        static double rev_calcV(ushort adc, ushort fac, ushort r_type)
        {
            double rq = (fac == 30) ? 6 : 15;
            double reff = (r_type == 1) ? 4.9 : 5.2;
            return Math.Round((adc / samples) * (reff / Math.Pow(2, bit) / (rq / (Rh + rq))), 1);
        }

      /// <summary>
      /// This parses the settings blob in exactly the field order that ToBlob writes. Any change to
      /// one must be mirrored in the other, and in saved files and shared links. Data shorter
      /// than the 55-byte record is ignored, and the settings stay as they were.
      /// </summary>
      void FromBlob(byte[] data)
        {
            // The whole parse sits in a try block. Any exception, a null array included, is
            // swallowed, and properties assigned before the failure keep their new values.
            try {
                if (data.Length < MFR_common.MFR_common.RecordLength)
                {
                    return;
                }
                // BinaryReader reads little-endian values; bytes after the last field are ignored.
                BinaryReader binReader = new BinaryReader(new MemoryStream(data));
    
                Device_id = binReader.ReadUInt16();
                Connector = binReader.ReadByte();
                // R_type is read and assigned before the thresholds because rev_calcV below uses
                // it to choose the reference voltage for every count.
                R_type = binReader.ReadByte();
                Z_type = binReader.ReadByte();
                I_type = binReader.ReadByte();
                In1_funktion = binReader.ReadByte();
                In2_funktion = binReader.ReadByte();
                Measure_range = binReader.ReadByte();
                // fac 15 goes with the range1 thresholds and fac 30 with range2. These pairs must
                // match the ones ToBlob passes to calcV, or a round trip shifts the voltages.
                In1_threshold_value_on_range1 = rev_calcV(binReader.ReadUInt16(), 15, R_type);
                In2_threshold_value_on_range1 = rev_calcV(binReader.ReadUInt16(), 15, R_type);
                In1_threshold_value_on_range2 = rev_calcV(binReader.ReadUInt16(), 30, R_type);
                In2_threshold_value_on_range2 = rev_calcV(binReader.ReadUInt16(), 30, R_type);
                In1_threshold_value_off_range1 = rev_calcV(binReader.ReadUInt16(), 15, R_type);
                In2_threshold_value_off_range1 = rev_calcV(binReader.ReadUInt16(), 15, R_type);
                In1_threshold_value_off_range2 = rev_calcV(binReader.ReadUInt16(), 30, R_type);
                In2_threshold_value_off_range2 = rev_calcV(binReader.ReadUInt16(), 30, R_type);

                // Counter values are stored raw here and converted only at the end, because the
                // prescaler they depend on comes later in the record.
                In1_counter_value_up = binReader.ReadUInt16();
                In1_counter_value_down = binReader.ReadUInt16();
                In1_pwm_value_up = binReader.ReadByte();
                In1_pwm_value_down = binReader.ReadByte();
                In1_pwm_clock_prescaler = binReader.ReadByte();
                Debounce1 = binReader.ReadByte();
                Debounce2 = binReader.ReadByte();
                Out1_funktion = binReader.ReadByte();
                Out1_output_funktion = binReader.ReadByte();
                // Times are stored in tenths, so a stored 15 reads back as 1.5.
                Out1_delay = binReader.ReadUInt16() * 0.1;
                Trace.WriteLine(Out1_delay, "R");
                Out1_falling_delay = binReader.ReadUInt16() * 0.1;
                Out1_impulse_time_on_high = binReader.ReadUInt16() * 0.1;
                Out1_impulse_time_on_low = binReader.ReadUInt16() * 0.1;
                Out1_impulses_on = binReader.ReadUInt16();
                Out1_impulse_time_off_high = binReader.ReadUInt16() * 0.1;
                Out1_impulse_time_off_low = binReader.ReadUInt16() * 0.1;
                Out1_impulses_off = binReader.ReadUInt16();
                Out1_impuls_condition = binReader.ReadByte();
                Out1_retriggerable = binReader.ReadByte();
                Rw_protection = binReader.ReadByte();

                // Converts the stored values back with the same formula ToBlob uses, 20000000 /
                // (divisor × value), which undoes itself up to integer truncation. With prescaler
                // code 0, a stored 40000 becomes 20000000/40000 = 500. Math.Max keeps a stored 0
                // from causing a division by zero.
                In1_counter_value_up = (ushort)(20000000 / Math.Max(1, (prescaler_lu(In1_pwm_clock_prescaler) * In1_counter_value_up)));
                In1_counter_value_down = (ushort)(20000000 / Math.Max(1, (prescaler_lu(In1_pwm_clock_prescaler) * In1_counter_value_down)));

            }
            catch(Exception)
            {
            }
        }
        
        /// <summary>
        /// Writes each property in the order FromBlob reads it: two bytes for Device_id, single
        /// bytes for the seven type and mode fields, eight two-byte threshold counts, two two-byte
        /// counter values, then the output settings, 55 bytes in all. On any exception it returns a
        /// zeroed array of RecordLength bytes instead.
        /// </summary>
        byte[] ToBlob()
        {
            try {
                using (MemoryStream mS = new MemoryStream())
                {
                    using (BinaryWriter binWriter = new BinaryWriter(mS))
                    {
                        // BinaryWriter writes little-endian, and each field's width follows the
                        // property's declared type: ushort properties take two bytes, byte
                        // properties one.
                        binWriter.Write(Device_id);
                        binWriter.Write(Connector);
                        binWriter.Write(R_type);
                        binWriter.Write(Z_type);
                        binWriter.Write(I_type);
                        binWriter.Write(In1_funktion);
                        Trace.WriteLine(In1_funktion, "W");
                        binWriter.Write(In2_funktion);
                        binWriter.Write(Measure_range);
                        binWriter.Write(calcV(In1_threshold_value_on_range1, 15, R_type));
                        binWriter.Write(calcV(In2_threshold_value_on_range1, 15, R_type));
                        binWriter.Write(calcV(In1_threshold_value_on_range2, 30, R_type));
                        binWriter.Write(calcV(In2_threshold_value_on_range2, 30, R_type));
                        binWriter.Write(calcV(In1_threshold_value_off_range1, 15, R_type));
                        binWriter.Write(calcV(In2_threshold_value_off_range1, 15, R_type));
                        binWriter.Write(calcV(In1_threshold_value_off_range2, 30, R_type));
                        binWriter.Write(calcV(In2_threshold_value_off_range2, 30, R_type));

                        // Written as 20000000 divided by the prescaler divisor times the counter
                        // value. Prescaler code 0 and a value of 500 give 40000. Math.Max(1, ...)
                        // turns a value of 0 into a division by 1.
                        binWriter.Write((ushort)(20000000 / Math.Max(1, (prescaler_lu(In1_pwm_clock_prescaler) * In1_counter_value_up))));
                        binWriter.Write((ushort)(20000000 / Math.Max(1, (prescaler_lu(In1_pwm_clock_prescaler) * In1_counter_value_down))));
                        binWriter.Write(In1_pwm_value_up);
                        binWriter.Write(In1_pwm_value_down);
                        binWriter.Write(In1_pwm_clock_prescaler);
                        binWriter.Write(Debounce1);
                        binWriter.Write(Debounce2);
                        binWriter.Write(Out1_funktion);
                        binWriter.Write(Out1_output_funktion);
                        // Times go out as tenths through a truncating cast: 1.5 becomes 15, and
                        // anything finer than 0.1 is dropped.
                        binWriter.Write((UInt16)(Out1_delay * 10));
                        Trace.WriteLine((UInt16)(Out1_delay * 10), "W");
                        binWriter.Write((UInt16)(Out1_falling_delay * 10));
                        binWriter.Write((UInt16)(Out1_impulse_time_on_high * 10));
                        binWriter.Write((UInt16)(Out1_impulse_time_on_low * 10));
                        binWriter.Write(Out1_impulses_on);
                        binWriter.Write((UInt16)(Out1_impulse_time_off_high * 10));
                        binWriter.Write((UInt16)(Out1_impulse_time_off_low * 10));
                        binWriter.Write(Out1_impulses_off);
                        binWriter.Write(Out1_impuls_condition);
                        binWriter.Write(Out1_retriggerable);
                        binWriter.Write(Rw_protection);
                        return mS.ToArray();
                    }
                }
            }
            catch(Exception)
            {
                return new byte[MFR_common.MFR_common.RecordLength];
            }
        }

        /// <summary>
        /// A WPF TextBox normally pushes its text to the bound property only when it loses focus,
        /// so a command started without moving focus could miss the last edit. This takes the
        /// focused element of the main window and forces its binding to update the source. A
        /// focused text box without a binding falls through to the PasswordBox check, which then
        /// matches nothing.
        /// </summary>
        private void FocusedTextBoxUpdateSource()
        {
            var focusedElement = FocusManager.GetFocusedElement(Application.Current.MainWindow);
            var textBox = focusedElement as TextBox;
            if (textBox != null)
            {
                var bindingExpression = textBox.GetBindingExpression(TextBox.TextProperty);
                if (bindingExpression != null)
                {
                    bindingExpression.UpdateSource();
                    return;
                }
            }
            var passwordBox = focusedElement as PasswordBox;
            if (passwordBox != null)
            {
                var bindingExpression = passwordBox.GetBindingExpression(PasswordBox.PasswordCharProperty);
                if (bindingExpression != null)
                {
                    bindingExpression.UpdateSource();
                }
            }
        }

        /// <summary>
        /// Shows the helper's last captured output in a read-only, scrollable text box inside a
        /// modal window.
        /// </summary>
        private void cmdDebug()
        {
            TextBox tb = new TextBox();
            tb.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            tb.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            tb.IsReadOnly = true;
            tb.Text = OutputText;
            new Window { Title = "Last Output", Content = tb }.ShowDialog();

        }

        private        string          _outputText;
        /// <summary>
        /// Collects the helper's stdout and stderr lines for the debug window and for the tail in
        /// runCMD's internal error message. Each run starts it over with a "[MFRProg] Starting"
        /// line, so only the latest run is kept.
        /// </summary>
        public string OutputText { get { return _outputText; } set { Change(ref _outputText, value); } }
        private readonly object _outputLock = new object();
        /// <summary>
        /// Runs on process output threads for both streams, so the lock keeps two concurrent
        /// appends from losing a line. At end of stream e.Data is null, and only a newline is
        /// added.
        /// </summary>
        private void OutputText_Append(object sender, DataReceivedEventArgs e)
        {
            lock (_outputLock)
            {
                OutputText = OutputText + e.Data + "\n";
            }
        }

        /// <summary>
        /// Runs hid-script.exe on a worker thread with the fixed script argument first and then
        /// each given action, all joined by spaces. TaskDone is false for the whole run. Returns
        /// true only for exit code 0; every failure shows its own message box and returns false.
        /// </summary>
        private async Task<bool> runCMD(params string[] cmd)
        {
            string[] default_cmd = new string[] { "-s\"mfr_cfg.lua\"" };
            bool success = true;
            TaskDone = false;
            await Task.Run(() =>
            {
                try
                {
                    ProcessStartInfo info = new ProcessStartInfo();
                    info.FileName = "hid-script.exe";
                    // Example: for cmdFlash this yields -s"mfr_cfg.lua" -a"WR_EXPORT=<path with
                    // forward slashes>".
                    info.Arguments = String.Join(" ", default_cmd.Concat(cmd));
                    info.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    info.CreateNoWindow = true;
                    // UseShellExecute must be false, or the stdout and stderr redirects below are
                    // not allowed.
                    info.UseShellExecute = false;
                    info.RedirectStandardError = true;
                    info.RedirectStandardOutput = true;
                    OutputText = "[MFRProg] Starting";
                    using var proc = Process.Start(info);
                    proc.ErrorDataReceived += OutputText_Append;
                    proc.BeginErrorReadLine();
                    proc.OutputDataReceived += OutputText_Append;
                    proc.BeginOutputReadLine();
                    // If the helper is still running after 60 seconds, it is killed. ExitCode is
                    // then read from the killed process once it has exited.
                    if (!proc.WaitForExit(60000)) // 60 sec timeout
                    {
                        lock (_outputLock)
                        {
                            OutputText = OutputText + "\n\n" + "[MFRProg] Killing Process !" + "\n\n";
                        }
                        proc.Kill();
                        proc.WaitForExit();
                    }
                    // The handlers are detached and the reads cancelled before the exit code is
                    // evaluated, so the output tail used in the message is taken after capture has
                    // stopped.
                    proc.ErrorDataReceived -= OutputText_Append;
                    proc.CancelErrorRead();
                    proc.OutputDataReceived -= OutputText_Append;
                    proc.CancelOutputRead();
                    string msg = "";
                    // Exit codes are grouped by hundreds: 1xx adapter, 2xx read, 3xx write and 4xx
                    // "different" errors. Integer division truncates toward zero, so -1 or 99 fall
                    // in group 0 and, like 500 and above, get the internal-error text with the
                    // exit code and the last 300 characters of output.
                    int code_group = proc.ExitCode / 100;
                    if (proc.ExitCode == 0)
                    {
                        // Leaves the lambda with success still true, and no message is shown for a
                        // clean run.
                        return ;
                    }
                    else if (code_group == 1)
                    {
                        msg = res.strings.MFRprog_error_Adapter;
                    }
                    else if (code_group == 2)
                    {
                        msg = res.strings.MFRprog_error_Read;
                    }
                    else if (code_group == 3)
                    {
                        msg = res.strings.MFRprog_error_Write;
                    }
                    else if (code_group == 4)
                    {
                        msg = res.strings.MFRprog_error_Different;
                    }
                    else
                    {
                        // The output tail is at most 300 characters taken from the end of
                        // OutputText, with NUL characters replaced by '?'.
                        msg = String.Format("Error: {0}\n{1}\n{2}", proc.ExitCode, String.Format(res.strings.MFRprog_error_Internal, proc.ExitCode), OutputText.Substring(Math.Max(0, OutputText.Length - 300), Math.Min(300, OutputText.Length)).Replace('\0', '?'));
                    }
                    Console.WriteLine(OutputText);
                    // Only messages longer than 450 characters are shortened: the first 100 and
                    // the last 300 characters are kept around a "[...]" marker.
                    if(msg.Length > 450)
                    {
                        msg = msg.Substring(0, 100) + "\n\n[...]\n\n" + msg.Substring(msg.Length - 300, 300);
                    }
                    success = false;
                    // The box is shown from the worker thread, and the await in runCMD does not
                    // complete until it is closed.
                    MessageBox.Show(msg, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                catch(Exception)
                {
                    // Reached when the helper cannot be started or the process calls fail, for
                    // example when hid-script.exe cannot be found.
                    success = false;
                    MessageBox.Show("Process died unexpected", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });
            // Reset after the worker finishes whether the run succeeded or not, since the lambda
            // catches its own exceptions.
            TaskDone = true;
            return success;
        }



        /// <summary>
        /// Asks the helper for two results in one run: RD_INFO into a new temp file and RD_EXPORT
        /// into file_out. If runCMD fails, both new temp files are deleted and the current settings
        /// stay untouched.
        /// </summary>
        async private void cmdRead()
        {
            FocusedTextBoxUpdateSource();
            string file_info = Path.GetTempFileName();
            string file_data = Path.GetTempFileName();
            if (!await runCMD(new string[] { "-a\"RD_INFO=" + file_info.Replace('\\', '/') + "\"", "-a\"RD_EXPORT="+ file_out.Replace('\\', '/') + "\""}))
            {
                File.Delete(file_info);
                File.Delete(file_data);
                return;
            }
            var info = File.ReadAllBytes(file_info);
            // An info file shorter than 80 bytes gets a fixed firmware text and no bootloader
            // version. Otherwise bytes 66 to 69 hold the bootloader version and bytes 74 to 77 the
            // firmware version. The first byte of each group is skipped and the other three are
            // joined with dots, so {x, 1, 4, 2} shows as 1.4.2.
            if (info.Length < 80)
            {
                FirmwareVersion = "Firmware Version: 0.1.0";
                BootloaderVersion = "";
            }
            else
            {
                byte[] bootloader_version = info.Skip(66).Take(4).ToArray();
                byte[] firmware_version = info.Skip(74).Take(4).ToArray();
                FirmwareVersion = "Firmware Version: " + firmware_version[1] + "." + firmware_version[2] + "." + firmware_version[3];
                BootloaderVersion = "Bootloader Version: " + bootloader_version[1] + "." + bootloader_version[2] + "." + bootloader_version[3];
            }
            // The export is parsed after the versions are set. FromBlob ignores a short export,
            // but the success message is still shown.
            FromBlob(File.ReadAllBytes(file_out));

            MessageBox.Show(res.strings.MFRprog_success, "Info", MessageBoxButton.OK, MessageBoxImage.Information);
            File.Delete(file_info);
            File.Delete(file_data);
        }

        /// <summary>
        /// Returns true for every parameter, so this check never disables CmdFlash or CmdRead.
        /// </summary>
        public bool CanRead(object parameter)
        {
            return true;
        }

        private string _firmwareVersion = "";
        /// <summary>
        /// The private setter is used only by cmdRead, from the helper's info output.
        /// </summary>
        public string FirmwareVersion { get { return _firmwareVersion; } private set { Change(ref _firmwareVersion, value); } }

        private string _bootloaderVersion = "";
        public string BootloaderVersion { get { return _bootloaderVersion; } private set { Change(ref _bootloaderVersion, value); } }

        #endregion

        #region Properties

        /// <summary>
        /// Built from the entry assembly's version on every get; no change notification is raised
        /// for it.
        /// </summary>
        public string Title
        {
            get
            { return String.Format("MFRConfig {0}", Assembly.GetEntryAssembly().GetName().Version); }
        }
        
        private        ushort          device_id;
        public ushort Device_id { get { return device_id; } set { Change(ref device_id, value); } }

        private        byte            connector;
        public byte Connector { get { return connector; } set { Change(ref connector, value); } }

        private        byte            r_type;
        public byte R_type { get { return r_type; } set { Change(ref r_type, value); } }

        private        byte            z_type;
        /// <summary>
        /// A change runs SyncInput2Possible, which can also reset Out1_funktion.
        /// </summary>
        public byte Z_type { get { return z_type; } set { Change(ref z_type, value, null, SyncInput2Possible); } }

        private        byte            i_type;
        public byte I_type { get { return i_type; } set { Change(ref i_type, value); } }

        private byte in1_funktion = 255;
        /// <summary>
        /// Each change reclassifies input 1 through SyncAnalog1.
        /// </summary>
        public byte In1_funktion { get { return in1_funktion; } set { Change(ref in1_funktion, value, null, SyncAnalog1); } }

        private byte in2_funktion = 255;
        public byte In2_funktion { get { return in2_funktion; } set { Change(ref in2_funktion, value, null, SyncAnalog2); } }

        private        byte            measure_range;
        public byte Measure_range { get { return measure_range; } set { Change(ref measure_range, value, null, SyncMeasureRange); } }

        /// <summary>
        /// The threshold properties hold volts; only the blob holds ADC counts, converted by calcV
        /// and rev_calcV.
        /// </summary>
        private        double          in1_threshold_value_on_range1;
        public double In1_threshold_value_on_range1 { get { return in1_threshold_value_on_range1; } set { Change(ref in1_threshold_value_on_range1, value); } }

        private        double          in2_threshold_value_on_range1;
        public double In2_threshold_value_on_range1 { get { return in2_threshold_value_on_range1; } set { Change(ref in2_threshold_value_on_range1, value); } }

        private        double          in1_threshold_value_on_range2;
        public double In1_threshold_value_on_range2 { get { return in1_threshold_value_on_range2; } set { Change(ref in1_threshold_value_on_range2, value); } }

        private        double          in2_threshold_value_on_range2;
        public double In2_threshold_value_on_range2 { get { return in2_threshold_value_on_range2; } set { Change(ref in2_threshold_value_on_range2, value); } }

        private        double          in1_threshold_value_off_range1;
        public double In1_threshold_value_off_range1 { get { return in1_threshold_value_off_range1; } set { Change(ref in1_threshold_value_off_range1, value); } }

        private        double          in2_threshold_value_off_range1;
        public double In2_threshold_value_off_range1 { get { return in2_threshold_value_off_range1; } set { Change(ref in2_threshold_value_off_range1, value); } }

        private        double          in1_threshold_value_off_range2;
        public double In1_threshold_value_off_range2 { get { return in1_threshold_value_off_range2; } set { Change(ref in1_threshold_value_off_range2, value); } }

        private        double          in2_threshold_value_off_range2;
        public double In2_threshold_value_off_range2 { get { return in2_threshold_value_off_range2; } set { Change(ref in2_threshold_value_off_range2, value); } }

        /// <summary>
        /// Held as a uint here, but written to the blob as a two-byte converted value (see ToBlob).
        /// </summary>
        private        uint          in1_counter_value_up;
        public uint In1_counter_value_up { get { return in1_counter_value_up; } set { Change(ref in1_counter_value_up, value); } }

        private        uint          in1_counter_value_down;
        public uint In1_counter_value_down { get { return in1_counter_value_down; } set { Change(ref in1_counter_value_down, value); } }

        private        byte            in1_pwm_value_up;
        public byte In1_pwm_value_up { get { return in1_pwm_value_up; } set { Change(ref in1_pwm_value_up, value); } }

        private        byte            in1_pwm_value_down;
        public byte In1_pwm_value_down { get { return in1_pwm_value_down; } set { Change(ref in1_pwm_value_down, value); } }

        private        byte            in1_pwm_clock_prescaler;
        public byte In1_pwm_clock_prescaler { get { return in1_pwm_clock_prescaler; } set { Change(ref in1_pwm_clock_prescaler, value); } }

        private        byte            debounce1;
        public byte Debounce1 { get { return debounce1; } set { Change(ref debounce1, value); } }

        private        byte            debounce2;
        public byte Debounce2 { get { return debounce2; } set { Change(ref debounce2, value); } }

        private        byte            out1_funktion;
        /// <summary>
        /// The post hook updates HasInput2 first and then HasInput1, both before this property's
        /// own PropertyChanged is raised.
        /// </summary>
        public byte Out1_funktion { get { return out1_funktion; } set { Change(ref out1_funktion, value, null, () => { SyncHasInput2(); SyncHasInput1(); } ); } }

        private        byte            out1_output_funktion;
        public byte Out1_output_funktion { get { return out1_output_funktion; } set { Change(ref out1_output_funktion, value, null, SyncHasImpulse); } }

        private        double          out1_delay;
        public double Out1_delay { get { return out1_delay; } set { Change(ref out1_delay, value); } }

        private        double          out1_falling_delay;
        public double Out1_falling_delay { get { return out1_falling_delay; } set { Change(ref out1_falling_delay, value); } }

        private        double          out1_impulse_time_on_high;
        public double Out1_impulse_time_on_high { get { return out1_impulse_time_on_high; } set { Change(ref out1_impulse_time_on_high, value); } }

        private        double          out1_impulse_time_on_low;
        public double Out1_impulse_time_on_low { get { return out1_impulse_time_on_low; } set { Change(ref out1_impulse_time_on_low, value); } }

        private        ushort          out1_impulses_on;
        public ushort Out1_impulses_on { get { return out1_impulses_on; } set { Change(ref out1_impulses_on, value); } }

        private        double          out1_impulse_time_off_high;
        public double Out1_impulse_time_off_high { get { return out1_impulse_time_off_high; } set { Change(ref out1_impulse_time_off_high, value); } }

        private        double          out1_impulse_time_off_low;
        public double Out1_impulse_time_off_low { get { return out1_impulse_time_off_low; } set { Change(ref out1_impulse_time_off_low, value); } }

        private        ushort          out1_impulses_off;
        public ushort Out1_impulses_off { get { return out1_impulses_off; } set { Change(ref out1_impulses_off, value); } }

        private        byte            out1_impuls_condition;
        public byte Out1_impuls_condition { get { return out1_impuls_condition; } set { Change(ref out1_impuls_condition, value); } }

        private        byte            out1_retriggerable;
        public byte Out1_retriggerable { get { return out1_retriggerable; } set { Change(ref out1_retriggerable, value); } }

        private        byte            rw_protection;
        public byte Rw_protection { get { return rw_protection; } set { Change(ref rw_protection, value); } }
        
        /// <summary>
        /// The flags below have private setters and are changed only by the Sync methods.
        /// </summary>
        private        bool          _hasInput1;
        public bool HasInput1 { get { return _hasInput1; } private set { Change(ref _hasInput1, value); } }
        private        bool          _hasInput2;
        public bool HasInput2 { get { return _hasInput2; } private set { Change(ref _hasInput2, value); } }
        private        bool          _input2Possible;
        /// <summary>
        /// A change recomputes HasInput2.
        /// </summary>
        public bool Input2Possible { get { return _input2Possible; } private set { Change(ref _input2Possible, value, null, SyncHasInput2); } }
        private        bool          _measureRange1;
        public bool MeasureRange1 { get { return _measureRange1; } private set { Change(ref _measureRange1, value); } }
        private        bool          _measureRange2;
        public bool MeasureRange2 { get { return _measureRange2; } private set { Change(ref _measureRange2, value); } }
        private        bool          _analog1;
        private        bool          _analog2;
        private        bool          _digital1;
        public bool Digital1 { get { return _digital1; } private set { Change(ref _digital1, value); } }
        private        bool          _digital2;
        public bool Digital2 { get { return _digital2; } private set { Change(ref _digital2, value); } }        
        public bool Analog1 { get { return _analog1; } private set { Change(ref _analog1, value); } }
        public bool Analog2 { get { return _analog2; } private set { Change(ref _analog2, value); } }
        private        bool          _freq1;
        private        bool          _pwm1;
        private        bool          _pwmorfreq1;
        /// <summary>
        /// A change to Freq1 or PWM1 recomputes PWMorFreq1.
        /// </summary>
        public bool Freq1 { get { return _freq1; } private set { Change(ref _freq1, value, null, SyncPWMorFreq1); } }
        public bool PWM1 { get { return _pwm1; } private set { Change(ref _pwm1, value, null, SyncPWMorFreq1); } }
        public bool PWMorFreq1 { get { return _pwmorfreq1; } private set { Change(ref _pwmorfreq1, value); } }
        private        bool          _hasImpulse;
        public bool HasImpulse { get { return _hasImpulse; } private set { Change(ref _hasImpulse, value); } }

        private void SyncHasImpulse()
        {
            // Any nonzero output function counts as impulse mode.
            HasImpulse = out1_output_funktion != 0;
        }
        private void SyncPWMorFreq1()
        {
            PWMorFreq1 = Freq1 || PWM1;
        }
        /// <summary>
        /// In1_funktion codes come in pairs: 0-1 digital, 2-3 analog, 4-5 frequency and 6-7 PWM.
        /// Any other value, such as the initial 255, clears all four flags.
        /// </summary>
        private void SyncAnalog1()
        {
            Digital1 = In1_funktion == 0 || In1_funktion == 1;
            Analog1 = In1_funktion == 2 || In1_funktion == 3;
            Freq1 = In1_funktion == 4 || In1_funktion == 5;
            PWM1 = In1_funktion == 6 || In1_funktion == 7;
        }
        /// <summary>
        /// Input 2 has only digital (0-1) and analog (2-3) codes; other codes clear both flags.
        /// </summary>
        private void SyncAnalog2()
        {
            Digital2 = In2_funktion == 0 || In2_funktion == 1;
            Analog2 = In2_funktion == 2 || In2_funktion == 3;
        }
        private void SyncHasInput1()
        {
            // HasInput1 is false only for Out1_funktion 1.
            HasInput1 = Out1_funktion != 1;
        }
        /// <summary>
        /// Z_type 1 makes input 2 impossible, and Out1_funktion values other than 0 and 9 are then
        /// forced to 0. Example: with Out1_funktion 2, setting Z_type to 1 makes Input2Possible and
        /// then HasInput2 false. Out1_funktion then becomes 0, which reruns SyncHasInput2 and
        /// SyncHasInput1, leaving HasInput1 true.
        /// </summary>
        private void SyncInput2Possible()
        {
            Input2Possible = Z_type != 1;
            if(!Input2Possible && Out1_funktion !=0 && Out1_funktion != 9)
            {
                Out1_funktion = 0;
            }
        }
        private void SyncHasInput2()
        {
            // Input 2 is needed only when Out1_funktion is neither 0 nor 9 and Z_type allows a
            // second input.
            HasInput2 = Out1_funktion != 0 && Out1_funktion != 9 && Input2Possible;
        }
        private void SyncMeasureRange()
        {
            // Measure_range 0 enables both ranges, 1 only range 1, 2 only range 2, and any other
            // value neither.
            MeasureRange1 = Measure_range == 0 || Measure_range == 1;
            MeasureRange2 = Measure_range == 0 || Measure_range == 2;
        }

        #endregion

        #region INotifyPropertyChanged Helpers
        /// <summary>
        /// CallerMemberName fills in the calling property's name when no name is passed.
        /// </summary>
        protected virtual void Changing([CallerMemberName] string Property = "") => PropertyChanging?.Invoke(this, new PropertyChangingEventArgs(Property));
        protected virtual void Changed([CallerMemberName] string Property = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(Property));
        /// <summary>
        /// Returns false and raises nothing when the new value equals the current one. For value
        /// types the null check always passes; a null reference-type field counts as changed even
        /// when null is assigned again. The steps run in this order: PropertyChanging, the optional
        /// pre transform, the store, the post hook, then PropertyChanged. A post hook that sets
        /// other properties therefore raises their events before this property's PropertyChanged.
        /// </summary>
        protected bool Change<T>(ref T obj, T value, Func<T, T, T> pre = null, Action post = null, [CallerMemberName] string Property = "")
        {
            if (obj != null && obj.Equals(value)) return false;
            Changing(Property);
            if (pre != null) value = pre(obj, value);
            obj = value;
            if (post != null) post();
            Changed(Property);
            return true;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event PropertyChangingEventHandler PropertyChanging;
        #endregion
    }
}
