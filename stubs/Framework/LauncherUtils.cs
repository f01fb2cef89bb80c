// Stand-in for the third-party launcher utilities (LaunchUtilities.LauncherUtils): copies the
// "My Documents Master" folder and starts the instrument program. A small working replacement, not the maker's code.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Agilent.SA.Utils;

namespace LaunchUtilities
{
    /// <summary>
    /// Starts the X-Series instrument program for process configurations.
    /// </summary>
    public class LauncherUtils : IDisposable
    {
        #region Types

        /// <summary>Command line arguments of the launcher (the launcher derives its own).</summary>
        public class CmdLineArgs
        {
        }

        /// <summary>How detailed a debug message is.</summary>
        public enum VerbosityLevel
        {
            Normal,
            Detailed
        }

        /// <summary>Buttons of a requested message box.</summary>
        public enum ShowMessageBoxType
        {
            MsgBoxCancel,
            MsgBoxOk
        }

        /// <summary>A status line text.</summary>
        public delegate void StatusTextDelegate(string message);

        /// <summary>A debug message with its context.</summary>
        public delegate void DebugStatusDelegate(string message, string context, TraceLevel messageType, VerbosityLevel verbosityLevel);

        /// <summary>Asks the user; false when cancelled.</summary>
        public delegate bool ShowMessageBoxDelegate(string errMsg, string prompt, ShowMessageBoxType boxType);

        #endregion

        /// <summary>File name of the instrument program, looked for in the launcher's folder.</summary>
        private const string ProgramName = "Agilent.SA.xSA.exe";

        /// <summary>Longest wait for a started program to note that it runs.</summary>
        private const int StartTimeoutMs = 10000;

        private readonly ManualResetEvent _copyDone = new ManualResetEvent(true);
        private volatile bool _copyInProcess;
        private volatile bool _launchInProcess;

        #region Events

        /// <summary>Status line texts.</summary>
        public event StatusTextDelegate StatusTextEvent;

        /// <summary>Debug details.</summary>
        public event DebugStatusDelegate DebugStatusEvent;

        /// <summary>Message box requests.</summary>
        public event ShowMessageBoxDelegate ShowMessageBoxEvent;

        #endregion

        #region My Documents Master

        /// <summary>True while CopyMasterToMyDocuments runs.</summary>
        public bool CopyMasterToMyDocumentsInProcess
        {
            get { return _copyInProcess; }
        }

        /// <summary>Copies the master folder's files and subfolders into My Documents, keeping files already there.</summary>
        /// <returns>True when something was copied.</returns>
        public bool CopyMasterToMyDocuments(string masterFolder)
        {
            _copyDone.Reset();
            _copyInProcess = true;
            try
            {
                string myDocuments = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                if (!Directory.Exists(masterFolder) || string.IsNullOrEmpty(myDocuments))
                {
                    return false;
                }
                bool copied = false;
                foreach (string source in Directory.GetFiles(masterFolder, "*", SearchOption.AllDirectories))
                {
                    string target = Path.Combine(myDocuments, source.Substring(masterFolder.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                    if (!File.Exists(target))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.Copy(source, target);
                        copied = true;
                    }
                }
                DebugStatus(copied ? "Copied " + masterFolder + " to " + myDocuments : "Nothing to copy", "CopyMasterToMyDocuments", TraceLevel.Info);
                return copied;
            }
            catch (Exception ex)
            {
                DebugStatus("Copy of " + masterFolder + " failed: " + ex.Message, "CopyMasterToMyDocuments", TraceLevel.Error);
                return false;
            }
            finally
            {
                _copyInProcess = false;
                _copyDone.Set();
            }
        }

        /// <summary>Waits until a running CopyMasterToMyDocuments has finished.</summary>
        public void CopyMasterToMyDocumentsWaitForCompletion()
        {
            _copyDone.WaitOne();
        }

        #endregion

        #region Launching

        /// <summary>True while RunMultipleSA runs.</summary>
        public bool LaunchInProcess
        {
            get { return _launchInProcess; }
        }

        /// <summary>Starts the instrument program for every configuration marked true; one that doesn't start is marked false.</summary>
        /// <returns>True when all started.</returns>
        public bool RunMultipleSA(CmdLineArgs args, Dictionary<string, bool> processConfigList)
        {
            _launchInProcess = true;
            try
            {
                string program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ProgramName);
                bool found = File.Exists(program);
                if (!found)
                {
                    DebugStatus(program + " not found", "RunMultipleSA", TraceLevel.Error);
                    if (ShowMessageBoxEvent != null)
                    {
                        ShowMessageBoxEvent("The instrument program " + program + " was not found.", "Nothing is launched.", ShowMessageBoxType.MsgBoxOk);
                    }
                }
                bool allStarted = true;
                foreach (string name in new List<string>(processConfigList.Keys))
                {
                    if (processConfigList[name])
                    {
                        processConfigList[name] = found && Start(program, name);
                        allStarted &= processConfigList[name];
                    }
                }
                return allStarted;
            }
            finally
            {
                _launchInProcess = false;
            }
        }

        /// <summary>Starts program for one configuration and waits (bounded) until it notes that it runs.</summary>
        private bool Start(string program, string name)
        {
            if (SingleApplication.IsAlreadyRunning(ProgramName, name, false, false))
            {
                StatusText(name + " is already running");
                return true;
            }
            StatusText("Launching " + name + " ...");
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(program, "\"" + name + "\"")
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(program)
                };
                using (Process process = Process.Start(startInfo))
                {
                    DebugStatus("Started process " + process.Id, program + " " + startInfo.Arguments, TraceLevel.Info);
                    Stopwatch waited = Stopwatch.StartNew();
                    while (!process.HasExited && waited.ElapsedMilliseconds < StartTimeoutMs)
                    {
                        if (SingleApplication.IsAlreadyRunning(ProgramName, name, false, false))
                        {
                            StatusText("Launched " + name);
                            return true;
                        }
                        Thread.Sleep(100);
                    }
                    DebugStatus(process.HasExited ? "Exited with code " + process.ExitCode : "Not running after " + StartTimeoutMs + " ms", name, TraceLevel.Warning);
                }
            }
            catch (Exception ex)
            {
                DebugStatus("Start failed: " + ex.Message, name, TraceLevel.Error);
            }
            StatusText("Launching " + name + " failed");
            return false;
        }

        #endregion

        #region Helpers

        private void StatusText(string message)
        {
            if (StatusTextEvent != null)
            {
                StatusTextEvent(message);
            }
        }

        private void DebugStatus(string message, string context, TraceLevel messageType)
        {
            if (DebugStatusEvent != null)
            {
                DebugStatusEvent(message, context, messageType, VerbosityLevel.Normal);
            }
        }

        #endregion

        /// <summary>Waits for a running copy, then frees the wait handle.</summary>
        public void Dispose()
        {
            _copyDone.WaitOne();
            _copyDone.Close();
        }
    }
}
