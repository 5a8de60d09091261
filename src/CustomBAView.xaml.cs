/*
 * Runs a WiX Burn bootstrapper application: it parses the command line, builds the install model
 * and then takes one of three paths: native config encryption, XML encryption, or a normal install
 * run. For an install run, the model selects a configuration, evaluates launch conditions and
 * detects state, and only while the model's state is still Initializing. A WPF window and
 * dispatcher loop are then started unless display is off. Every path that gets past the mutex
 * check ends in ShutdownSequence, which sets the engine's exit code, runs model cleanup and
 * releases the per-product singleton mutex taken in GetSingletonMutex.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using Intel.My.Bootstrapper.UX.Models;
using Intel.My.Bootstrapper.UX.ViewModel;
using Intel.My.Globalization;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using LogLevel = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel;

namespace Intel.My.Bootstrapper.UX
{
    /// <summary>
    /// Burn loads this class as the UX and calls Run on its own thread, and all the work below
    /// happens on that thread.
    /// </summary>
    public class MyBootstrapper : BootstrapperApplication
    {
        /// <summary>
        /// Install state and settings built from the parsed options, and also the source of the
        /// product name, version, result code and log files used during shutdown.
        /// </summary>
        private MyInstallBundle _model;
        private MyBootstrapperViewModel _viewModel;
        /// <summary>
        /// Created only when display is Passive or Full, so it stays null for silent runs.
        /// </summary>
        private View.MyBootstrapperView _view;
        /// <summary>
        /// Held from GetSingletonMutex until ReleaseSingletonMutex, and null whenever no lock is
        /// owned.
        /// </summary>
        private System.Threading.Mutex _singletonInstallLock;

        /// <summary>
        /// UI viewer instance
        /// </summary>
        public View.MyBootstrapperView View { get { return this._view; } }

        /// <summary>
        /// UI 
        /// </summary>
        public static Dispatcher Dispatcher { get; private set; }

        /// <summary>
        /// This is the main run loop for the UX of the bootstrap
        /// </summary>
        protected override void Run()
        {
            try
            {
                Engine.Log(LogLevel.Verbose, "Running MyBootstrapper.");
                // Captures the dispatcher of the thread running Run, which is the same thread that
                // later runs the UI loop.
                MyBootstrapper.Dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
                Log.SetBurnEngine(Engine);
                CommandLineOptions opts = new CommandLineOptions();

                // Value options take an argument, while switches are plain flags; the second
                // argument lists the accepted spellings, separated by '|'.
                opts.AddValue("config", "-c|-config");
                opts.AddValue("enc", "-enc|-encode");
                opts.AddValue("out", "-out");
                opts.AddValue("encrypt", "-encrypt");

                opts.AddSwitch("displayfull", "-displayfull");
                opts.AddSwitch("strict", "-strict");
                opts.AddSwitch("fcode","-fcode");
                opts.AddSwitch("ignoreos","-ignoreos");
                opts.AddSwitch("debug", "-dbg");                    // attach debugger
                opts.AddSwitch("wumode", "-wumode");                // for minimal UX launch from wu/aumid, only used on IMVP 7, absence of switch means Manual launch
                opts.AddSwitch("ignoremutex", "-ignoremutex");      // ignore singleton mutex -- for our internal builds after the mutex change
                opts.AddSwitch("ignorependingreboot", "-ignorereboot|-ignorependingreboot");      // allow install to proceed even when system has pending reboot
                opts.AddSwitch("partialupgrade", "-actioncenter|-partialupgrade");      // this is a partial upgrade from actioncenter

                // With no command line, parsing is skipped, so every switch reads false and every
                // value reads null.
                if (Command.CommandLine != null)
                    opts.Parse(Command.CommandLine );

                // wait until user manually attaches debugger to me so we can bootstrap debug my code
                if (opts.GetSwitch("debug"))
                {
                    // wait for a dbgcontinue until debugger is attached
                    MessageBox.Show("Attach Debugger and Continue", "Debug Bootstrapper");
                }

                // The model has to exist before the mutex check because the mutex name is built
                // from its product name and version.
                this._model = new MyInstallBundle(this, opts);

                if (!opts.GetSwitch("ignoremutex"))
                {
                    // test for singleton against our internal builds
                    if (!GetSingletonMutex(generateUniqueMutexName(this._model.ProductName, this._model.Version.ToString())))
                    {
                        // This exit bypasses ShutdownSequence, so no model cleanup or log
                        // archiving happens for a second instance.
                        Engine.Log(LogLevel.Error, "Unable to secure Bootstrapper Mutex.");
                        Engine.Quit(-1); // exit the application
                        return;
                    }
                }
                else
                {
                    Engine.Log(LogLevel.Verbose, "Ignoring Bootstrapper Mutex.");
                }


                // Encode mode is an offline tool path: it hands the file to the native DLL and
                // returns without any install work.
                string szEncFile = opts.GetValue("enc");
                if (szEncFile != null)
                {
                    string szEncFileOut = opts.GetValue("out");
                    if (szEncFileOut == null)
                    {
                        // With no -out, the output name is the input name plus a suffix, so
                        // "setup.ini" becomes "setup.ini.enc".
                        szEncFileOut = szEncFile + ".enc";
                    }

                    // The exit code is 0 only when the native call reports success, and a missing
                    // DLL or missing export also gives -1.
                    if (CallEncryptTorritixConfig(szEncFile, szEncFileOut) == true)
                        ShutdownSequence(0);
                    else 
                        ShutdownSequence(-1);
                    return;
                }
                else if (!string.IsNullOrEmpty(opts.GetValue("encrypt")))
                {
                    // Encrypt mode runs XmlManager.EncryptFile on an XML file and then exits
                    // without installing.
                    Engine.Log(LogLevel.Verbose, "Encrypt: attempting to encrypt file: " + opts.GetValue("encrypt"));
                    string outFile = opts.GetValue("out");
                    bool outFileGood = true;

                    int exitCode = 0;

                    if (!string.IsNullOrEmpty(outFile))
                    {
                        // Creates the parent folder of -out if needed, and a failure here sets
                        // exit code -1 and skips encryption entirely.
                        string outPath = new FileInfo(outFile).Directory.FullName;
                        if (!Directory.Exists(outPath))
                        {
                            try
                            {
                                Directory.CreateDirectory(outPath);
                            }
                            catch(Exception)
                            {
                                Engine.Log(LogLevel.Error, "Encrypt: outfile path doesn't exist and unable to create the path: " + outPath);
                                outFileGood = false;
                                exitCode = -1;
                            }
                        }
                        else
                        {
                            outFileGood = true;
                        }
                    }

                    if ((outFile != null) && (outFileGood != false))
                    {
                        XmlManager.EncryptFile(opts.GetValue("encrypt"), opts.GetValue("out"));
                        Engine.Log(LogLevel.Verbose, "Encrypt: encrypted file: '" + opts.GetValue("encrypt") + "' stored as: " + opts.GetValue("out"));
                    }
                    else if(outFile==null)
                    {
                        // With no -out, the file is encrypted in place. Exceptions from
                        // EncryptFile, such as a missing input file, reach the outer catch.
                        XmlManager.EncryptFile(opts.GetValue("encrypt"));
                        Engine.Log(LogLevel.Verbose, "Encrypt: encrypted file: '" + opts.GetValue("encrypt") + "' stored as: " + opts.GetValue("encrypt"));
                    }

                    ShutdownSequence(exitCode);
                    return;
                }

                // if we are doing a partial upgrade, we need to tell the model to install/upgrade iso only
                if (opts.GetSwitch("partialupgrade") == true)
                {
                    // set the right install action so we don't install the entire iss
                    _model.InstallAction = LaunchAction.Install;
                    // A partial upgrade forces a plain install handled as a major upgrade,
                    // whatever the bundle would otherwise choose.
                    _model.UpgradeAction = RelatedOperation.MajorUpgrade;
                }

                // The value of -config may be null when the option was not given.
                this._model.SelectConfiguration(opts.GetValue("config"));              

                string title = this._model.ProductName;

                // evaluate launch conditions before continue
                if (this._model.State == InstallBundleState.Initializing)
                    this._model.EvaluateLaunchConditions();

                // we only detect if we are in a valid state
                if (this._model.State == InstallBundleState.Initializing)
                    this._model.DetectBundleInstallState();

                // A silent or quiet Modify is refused: it only logs an error, and shutdown follows
                // with the model's result code.
                if (this._model.Display == Display.None && this._model.InstallAction == LaunchAction.Modify)
                {
                    Engine.Log(LogLevel.Error, "Exiting due to an unsupported action: running a modify action in silent/quiet mode (no UX).");
                }
                else if (this._model.Display == Display.Passive || this._model.Display == Display.Full)
                {
                    Engine.Log(LogLevel.Verbose, "Creating the MyBootstrapper UI.");
                    this._viewModel = new MyBootstrapperViewModel(this._model);
                    this._view = new View.MyBootstrapperView(this._viewModel);

                    // Dispatcher.Run blocks this thread until the loop is ended, and
                    // ShutdownSequence only runs after that.
                    _view.Show();  // main view window show
                    System.Windows.Threading.Dispatcher.Run();        // create dispatch loop for ui
                }
                else if (this._model.State != InstallBundleState.Finalize)
                {
                    // Without a window, a dispatcher loop still runs unless the model has already
                    // reached Finalize.
                    System.Windows.Threading.Dispatcher.Run();
                }

                ShutdownSequence();
            }
            catch (Exception ex)
            {
                // no one above this guy, no one else to log it, just quit
                string message = "Exception: " + ex.Message;
                Engine.Log(LogLevel.Error, message);
                // A non-zero result code already recorded by the model takes priority, and
                // otherwise the exit code is -1. Either way the message is shown in a dialog.
                if (this._model!=null && 0!=this._model.ResultCode)
                {
                    ShutdownSequence(this._model.ResultCode, message);
                }
                else
                {
                    ShutdownSequence(-1, message);
                }
            }
        }

        /// <summary>
        /// Order matters here. Log file names and the result code are read before Engine.Quit,
        /// cleanup and archiving happen after it, and an explicit exitCode overrides the model's
        /// result code.
        /// </summary>
        private void ShutdownSequence(int? exitCode = null, string dialogMessage = null)
        {
            List<string> logFiles = null;
            int code = 0;

            // need to show a dialog message?
            if (dialogMessage != null && dialogMessage.Length > 0)
            {
                // The caption falls back to an empty string when the failure happened before the
                // model was built.
                MessageBox.Show(dialogMessage, this._model != null ? this._model.ProductName : string.Empty, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK,
                    WxlLocalization.MessageBoxFlow);
            }

            // if we are the main ui, we got to shut things down
            System.Windows.Threading.Dispatcher.ExitAllFrames();

            if (this._model != null)
            {
                logFiles = this._model.GetLogFiles();
                code = this._model.ResultCode;
            }

            if (exitCode.HasValue)
                code = exitCode.Value;

            // quit the burn engine
            Engine.Quit(code);

            if (this._model != null)
            {
                this._model.PostRunCleanup();
                this._model.ArchiveLogFiles(logFiles);
            }

            ReleaseSingletonMutex();
        }

        /// <summary>
        /// The "Global\" prefix places the mutex in the machine-wide kernel namespace, so the lock
        /// is seen across user sessions.
        /// </summary>
        String MYBOOTSTRAPPER_LOCK_NAME = "Global\\IPROINST_BOOTSTRAPPER_COEX_LOCK";

        /// <summary>
        /// The name is made specific to the product and version. For example, product "My App/X"
        /// and version "1.2.3" give the base name + "_MY_APP_X_1_2_3". If either value is null,
        /// only the base name is used.
        /// </summary>
        private string generateUniqueMutexName(string product, string version)
        {
            string mutexName = MYBOOTSTRAPPER_LOCK_NAME;

            if (product != null && version != null)
            {
                product = product.Trim().ToUpper().Replace(' ', '_').Replace('/', '_');
                version = version.Trim().Replace('.', '_');

                mutexName = mutexName + "_" + product + "_" + version;
            }

            return mutexName;
        }

        /// <summary>
        /// Returns false without trying when a lock is already held or the name is null. Otherwise
        /// it makes up to numAttempts non-blocking tries, one straight after another, and a thrown
        /// exception counts as a failed try.
        /// </summary>
        private bool GetSingletonMutex(string mutexName, uint numAttempts = 2)
        {
            bool bSuccess = false;

            if (this._singletonInstallLock != null || mutexName == null)
                return false;

            // Created without initial ownership, so ownership comes only from a successful
            // WaitOne(0).
            System.Threading.Mutex local = new System.Threading.Mutex(false, mutexName);

            for (int i = 1; i <= numAttempts; ++i)
            {
                try
                {
                    bSuccess = local.WaitOne(0);
                }
                catch (Exception ex)
                {
                    Engine.Log(LogLevel.Error, "Exception on lock attempt #" + i + ": " + ex.Message);
                    bSuccess = false;
                }

                if (bSuccess == true)
                    break;  
            }

            if (bSuccess == false)
            {
                // A failed lock is disposed and the field is left null, so ReleaseSingletonMutex
                // does nothing later.
                local.Dispose();
                local = null;            // release safe handle
            }

            this._singletonInstallLock = local;


            return bSuccess;
        }

        private void ReleaseSingletonMutex()
        {
            if (this._singletonInstallLock != null)
            {
                // ReleaseMutex must run on the thread that acquired the mutex, and both happen on
                // the Run thread.
                this._singletonInstallLock.ReleaseMutex();
                this._singletonInstallLock = null;
            }
        }

        /// <summary>
        /// Returns false when the DLL file is absent from the bundle's startup path, fails to load,
        /// or lacks the CustomizeConfig export. Otherwise the result is the success flag the export
        /// writes.
        /// </summary>
        private bool CallEncryptTorritixConfig(string szTorritixIni, string szOutTorritixIni)
        {
            string szTorritixDll = "TORRITIX.DLL";
            bool bSuccess = false;

            szTorritixDll = System.IO.Path.Combine(this._model.BundlePaths.StartupPath, szTorritixDll);

            // check to see if torritix.dll is located in our working directory
            if (System.IO.File.Exists(szTorritixDll) == true)
            {
                IntPtr torritixDllHandle = UnmanagedMethod.LoadLibrary(szTorritixDll);

                if (torritixDllHandle != IntPtr.Zero)
                {
                    IntPtr procEncryptConfig = UnmanagedMethod.GetProcAddress(torritixDllHandle, "CustomizeConfig");

                    if (procEncryptConfig != IntPtr.Zero)
                    {
                        // StringBuilders are passed as writable native buffers, and here they are
                        // sized to at least 256 characters.
                        StringBuilder szInFile = new StringBuilder(szTorritixIni, 256);
                        StringBuilder szOutFile = new StringBuilder(szOutTorritixIni, 256);
                        EncryptTorritixConfig d = (EncryptTorritixConfig)Marshal.GetDelegateForFunctionPointer(procEncryptConfig, typeof(EncryptTorritixConfig));

                        // The uint return value is ignored, and only the out flag decides success.
                        d.Invoke(szInFile, szOutFile, out bSuccess);
                    }
                    //free library
                    UnmanagedMethod.FreeLibrary(torritixDllHandle);
                }
            }

            return bSuccess;
        }

        /// <summary>
        /// The signature must match the native export: stdcall, with both paths marshalled as
        /// LPTStr, which is wide strings on Windows.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint EncryptTorritixConfig([MarshalAs(UnmanagedType.LPTStr)]StringBuilder szInFile, [MarshalAs(UnmanagedType.LPTStr)]StringBuilder szOutFile, out bool bSuccess);

    }
}
