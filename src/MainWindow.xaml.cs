/*
 * Trims a video, and can also re-encode it, by running an ffmpeg executable that is written to the
 * temp folder at startup. The input picker stores the input's folder, name and extension in fields
 * and suggests an output path next to the input; the output picker can replace that path. Saving
 * builds an ffmpeg argument string from the trim-time boxes, the speed box, the CRF box and the
 * reduce-size checkbox. It then deletes any existing output, waits for the process off the UI
 * thread and streams ffmpeg's output lines into the log box through the dispatcher. The CRF text
 * is saved in application settings on every change and restored in the constructor.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Controls;
using Simple_Video_Trimmer.Properties;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using Keyboard = System.Windows.Input.Keyboard;

namespace Simple_Video_Trimmer
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Only the input picker sets the first three fields, and RunEngine rebuilds the input path
        /// from them, so a file must be picked before saving. GetVideoDuration fills videoInLength.
        /// </summary>
        private string videoInName, videoInExt, videoInPath, videoInLength;
        /// <summary>
        /// Only the output picker sets these; RunEngine reads the output box text instead.
        /// </summary>
        private string videoOutName, videoOutExt, videoOutPath;

        /// <summary>
        /// Every running instance uses the same temp path, so another copy of the program may
        /// already hold this file open.
        /// </summary>
        private string ffmpegBinary = Path.Combine(Path.GetTempPath(), "ffmpeg.exe");

        public MainWindow()
        {
            InitializeComponent();
            try
            {
                // Overwrites the temp executable with the embedded bytes on each start. On an
                // IOException the file already at that path is used.
                File.WriteAllBytes(ffmpegBinary, Properties.Resources.ffmpegp);
            }
            catch (IOException)
            {
                // Another copy of the program is running ffmpeg.exe from this path; use that one
            }
            // The log must start empty because LogStatus checks for an empty log to decide whether
            // to add a leading newline.
            ProgramLogger.Text = string.Empty;
            CRFLevel.Text = Settings.Default.CRFLevelSetting;
        }

        private void InputVideoButton_Click(object sender, RoutedEventArgs e)
        {
            Stream myStream = null;
            var openFileDialog1 = new System.Windows.Forms.OpenFileDialog();

            openFileDialog1.InitialDirectory = Properties.Settings.Default.inputVideoPath;
            openFileDialog1.Filter = "All files (*.*)|*.*";
            openFileDialog1.FilterIndex = 2;

            if (openFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    // If the chosen file cannot be opened for reading, control goes to the catch
                    // and no field or box changes.
                    if ((myStream = openFileDialog1.OpenFile()) != null)
                    {
                        using (myStream)
                        {
                            videoInPath = Path.GetDirectoryName(openFileDialog1.FileName);
                            videoInName = Path.GetFileNameWithoutExtension(openFileDialog1.FileName);
                            videoInExt = Path.GetExtension(openFileDialog1.FileName);

                            // Saved so the next input dialog opens in the same folder.
                            Properties.Settings.Default.inputVideoPath = videoInPath;
                            Properties.Settings.Default.Save();

                            VideoInBox.Text = videoInName + videoInExt;
                            LogStatus("Output automatically set", true);
                            // For example, C:\v\clip.mp4 gives C:\v\clip - Trim.mp4. This replaces
                            // any output chosen earlier.
                            VideoOutBox.Text = videoInPath + "\\" + videoInName + " - Trim" + videoInExt;

                            myStream.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogStatus("Error: Could not read file from disk", true);
                    LogStatus(ex.Message, true);
                }
            }
        }

        private void OutputVideoButton_Click(object sender, RoutedEventArgs e)
        {
            Stream myStream;

            var saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();

            // Before any input is picked, every file type is offered. After that the filter is
            // limited to the input's extension, so ".mp4" gives "same as input (*.mp4)|*.mp4".
            if (string.IsNullOrEmpty(videoInExt))
            {
                saveFileDialog1.Filter = "All files (*.*)|*.*";
            }
            else
            {
                saveFileDialog1.Filter = "same as input (*" + videoInExt + ")|*" + videoInExt;
            }
            saveFileDialog1.FilterIndex = 1;
            saveFileDialog1.RestoreDirectory = true;

            if (saveFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // SaveFileDialog.OpenFile creates or truncates the chosen file, which leaves an
                // empty file at the output path. RunEngine deletes it before encoding.
                if ((myStream = saveFileDialog1.OpenFile()) != null)
                {
                    videoOutPath = Path.GetDirectoryName(saveFileDialog1.FileName);
                    videoOutName = Path.GetFileNameWithoutExtension(saveFileDialog1.FileName);
                    videoOutExt = Path.GetExtension(saveFileDialog1.FileName);

                    VideoOutBox.Text = videoOutPath + "\\" + videoOutName + videoOutExt;
                    myStream.Close();
                }
            }
        }

        private void SaveVideoButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the box texts are checked here; RunEngine takes the input path from the fields
            // the input picker set.
            if (string.IsNullOrEmpty(VideoInBox.Text) || string.IsNullOrEmpty(VideoOutBox.Text))
            {
                LogStatus("No video input to be trimmed.", true);
                return;
            }
            // RunEngine is async void, so this handler returns at its first await while the encode
            // keeps running.
            RunEngine();
        }

        private async void RunEngine()
        {
            // Stays disabled for the whole run so a second encode cannot overlap. It is enabled
            // again at the end, even after an exception.
            SaveVideoButton.IsEnabled = false;
            LogStatus("Starting modifications", true);

            // Input Vars
            string fullInputPath = videoInPath + "\\" + videoInName + videoInExt;

            // Ffmpeg command line assembling
            var startTimeStr = $"{TrimStartInputHours.Text}:{TrimStartInputMinutes.Text}:{TrimStartInputSeconds.Text}.{TrimStartInputMilliseconds.Text}";
            // Hours 00, minutes 01, seconds 05 and milliseconds 50 give "00:01:05.50".
            var endTimeStr = $"{TrimEndInputHours.Text}:{TrimEndInputMinutes.Text}:{TrimEndInputSeconds.Text}.{TrimEndInputMilliseconds.Text}";
            // Only the exact text "00:00:00.00" counts as unset; "0:0:0.0" would still produce
            // -ss. Both options come before -i, so ffmpeg applies them to the input.
            var timeStart = startTimeStr == "00:00:00.00" ? string.Empty : $"-ss {startTimeStr}";
            var timeEnd = endTimeStr == "00:00:00.00" ? string.Empty : $"-to {endTimeStr}";

            // "medium" adds no -preset option, because it is x264's default preset.
            var encodePreset = EncodeSpeed.Text == "medium" ? string.Empty : $"-preset {EncodeSpeed.Text}";
            // An empty box falls back to 31; "24" becomes "crf=24" and is passed through
            // -x264-params.
            var crfLevel = string.IsNullOrEmpty(CRFLevel.Text) ? "crf=31" : $"crf={CRFLevel.Text}";
            // When unchecked, streams are copied without re-encoding, and the preset and CRF
            // values go unused.
            var encodeFileSize = ReduceFilesize.IsChecked == true ? $"-vcodec libx264 -x264-params {crfLevel} {encodePreset}" : "-c copy";

            // With start 00:00:10.00, no end and the box unchecked, this gives roughly -ss
            // 00:00:10.00 -y -i "C:\v\clip.mp4" -movflags +faststart -c copy "C:\v\clip -
            // Trim.mp4". The quotes keep paths with spaces intact.
            var ffmpegBinaryParams =
                $"{timeStart} {timeEnd} -y -i \"{fullInputPath}\" -movflags +faststart {encodeFileSize} \"{VideoOutBox.Text}\"";

            try
            {
                // The output dialog may have created an empty file at this path, so it is removed
                // first.
                if (File.Exists(VideoOutBox.Text))
                {
                    LogStatus("Trimmed file already exists.. deleting it", true);
                    File.Delete(VideoOutBox.Text);
                    LogStatus("Existing trimmed file deleted", true);
                }

                // Sets up the ffmpeg process so the application doesn't hang during the encode
                var proc = new Process
                {
                    StartInfo =
                    {
                        FileName = ffmpegBinary,
                        Arguments = ffmpegBinaryParams,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false
                    }
                };

                // These handlers are called on thread-pool threads, which is why they go through
                // Dispatcher.Invoke.
                proc.OutputDataReceived += CaptureOutput;
                proc.ErrorDataReceived += CaptureError;

                // "Trimming video" is logged only when an end time is set.
                if (endTimeStr != "00:00:00.00")
                {
                    LogStatus("Trimming video", true);
                }
                proc.Start();
                // Both redirected streams are read asynchronously from here on, so ffmpeg does not
                // stall on a full pipe.
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();
                // The wait runs on a worker thread so the window stays responsive. Execution
                // resumes on the UI thread, so the code below can touch controls.
                await Task.Run(() => proc.WaitForExit());
                var exitCode = proc.ExitCode;
                proc.Close();
                proc.Dispose();
                // Success requires both a zero exit code and an output file on disk.
                if (exitCode == 0 && File.Exists(VideoOutBox.Text))
                {
                    LogStatus("Video modifications completed", true);
                }
                else
                {
                    LogStatus("Error modifying video", true);
                }
            }
            catch (Exception ex)
            {
                LogStatus("Error modifying video", true);
                LogStatus(ex.Message, true);
            }
            SaveVideoButton.IsEnabled = true;
        }

        private void CaptureOutput(object sender, DataReceivedEventArgs e)
        {
            // The last event of each stream carries null Data, and LogStatus skips it.
            Dispatcher.Invoke(new Action(()=> { LogStatus(e.Data, true); }));
        }

        private void CaptureError(object sender, DataReceivedEventArgs e)
        {
            Dispatcher.Invoke(new Action(()=> { LogStatus(e.Data, true); }));
        }

        /// <summary>
        /// Starts ffprobe by name rather than from the temp copy and reads all of its standard
        /// output synchronously. It stores the duration text, with CRLF removed, in videoInLength
        /// and blocks the caller until ffprobe exits.
        /// </summary>
        private void GetVideoDuration(string inputPath)
        {
            var arguments = $"-i {inputPath} -show_entries format=duration -v quiet -of csv=\"p = 0\"";

            var proc = new Process
            {
                StartInfo =
                {
                    FileName = "ffprobe.exe",
                    Arguments = arguments,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false
                }
            };

            proc.StartInfo.UseShellExecute = false;

            if (!proc.Start())
            {
                LogStatus("Error modifying video", true);
                return;
            }

            // Output is read to the end before WaitForExit, so the child is never waiting on a
            // full output pipe while this thread waits on the child.
            var result = proc.StandardOutput.ReadToEnd().Replace("\r\n", "");
            videoInLength = result;

            proc.WaitForExit();
            proc.Close();
        }

        private void LogStatus(string logtext, bool displayTime = true)
        {
            // Empty and null lines are dropped, including the end-of-stream events from the
            // process.
            if (string.IsNullOrEmpty(logtext)) return;
            var currentTime = $"[{DateTime.Now.ToString("HH:mm:ss")}]: ";

            var notNull = true;
            // The first entry gets no leading newline; every later entry starts on a new line.
            if (ProgramLogger.Text == string.Empty) notNull = false;
            
            // The timestamp uses the 24-hour clock, for example "[14:03:09]: " in front of the
            // text.
            ProgramLogger.AppendText((notNull ? Environment.NewLine : "") + (displayTime ? currentTime : "") + logtext);
            ProgramLogger.ScrollToEnd();
        }

        private void ForceNumbersOnlyForTextInput(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled rejects any typed text that contains a non-digit, so only digits
            // reach the box.
            e.Handled = Regex.IsMatch(e.Text, "[^0-9]+");
        }

        private void OpenOutputFolder(object sender, RoutedEventArgs e)
        {
            if(string.IsNullOrEmpty(VideoOutBox.Text) || !Directory.Exists(Path.GetDirectoryName(VideoOutBox.Text)))
            {
                // Unlike the other error paths, this clears the whole log before writing the
                // message.
                ProgramLogger.Text = string.Empty;
                LogStatus("No output location set to open. :(", true);
                return;
            }
            // Opens the folder of the output path, which the check above confirmed exists.
            Process.Start("explorer.exe", Path.GetDirectoryName(VideoOutBox.Text));
        }

        private void CRFLevel_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Saved on every text change, so the value persists with no separate save step.
            Settings.Default.CRFLevelSetting = CRFLevel.Text;
            Settings.Default.Save();
        }

        private void CRFInfoButton(object sender, RoutedEventArgs e)
        {
            System.Windows.MessageBox.Show("CRF, or Constant Rate Factor is basically the base quality of the video." +
                                           Environment.NewLine +
                                           "The lower this value, the better quality but higher size." +
                                           Environment.NewLine +
                                           Environment.NewLine +
                                           "0 = Max quality, max size." +
                                           Environment.NewLine +
                                           "18 = Best quality, okay size." + 
                                           Environment.NewLine + 
                                           "24 = Good quality, small size (original default setting)" + 
                                           Environment.NewLine + 
                                           "30-34 = Okay quality, super small size. (recommended for Discord)" + 
                                           Environment.NewLine +
                                           Environment.NewLine + 
                                           "Any value above 34 will produce extreme pixelation but extremely low file sizes." + 
                                           Environment.NewLine + 
                                           "Values above 34 are only reccomended if the video will be previewed at a small resolution.", 
                                           "CRF Info");
        }
    }
}
