/*
 * Lets only one launcher run per mutex name and passes later launches on to the first one.
 * IsAlreadyRunning tries to create and own a named mutex. The first process gets it and starts a
 * background named-pipe server under the same name. A later process writes one line to that pipe,
 * either a restore command or a navigate command carrying a game identity, and gets true. The pipe
 * server turns each line it receives into a main-window restore on the WPF dispatcher and, for
 * navigation, raises OnNavigateToGame. Release frees the mutex at shutdown, but only if the
 * singleton was ever created.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using KRLogModule;

namespace MineVan.KRSingleInstance
{
    //启动器单例进程
    public class KRSingleInstance
    {
        /// <summary>
        /// The same key names both the mutex and the pipe, so every launcher process must read the
        /// same configured value for the hand-off to connect.
        /// </summary>
        private readonly string MutexName = KRConfig.MineVanConfig.Get().LauncherSingleInstanceKey;
        /// <summary>
        /// Non-null only while this process holds the mutex; ReleaseMutex checks for that.
        /// </summary>
        private static Mutex _mutex;
        private KRLogger _logger = KRLog.Factory.CreateLogger<KRSingleInstance>();

        public static KRSingleInstance Instance => _lazyInstance.Value;

        /// <summary>
        /// The instance, and so the config read for MutexName, is created on the first access to
        /// Instance.
        /// </summary>
        private static Lazy<KRSingleInstance> _lazyInstance = new Lazy<KRSingleInstance>(() =>
        {
            return new KRSingleInstance();
        });

        /// <summary>
        /// Raised on the UI thread from the pipe server, after the main window has been restored.
        /// </summary>
        public event Action<string> OnNavigateToGame;

        public bool IsAlreadyRunning(string? gameIdentity = null)
        {
            try
            {
                // With initiallyOwned true, the calling thread owns the mutex only when it was
                // newly created. When it already existed, createNew is false and nothing is owned.
                _mutex = new Mutex(true, MutexName, out var createNew);
                _logger.LogInformation($"createdNew:{createNew}");
                if (!createNew)
                {
                    //有其他进程获取了同一mutex, 点击hook进程
                    _mutex = null;
                    // A non-empty identity sends a navigate command; null or empty sends a plain
                    // restore.
                    if (!string.IsNullOrEmpty(gameIdentity))
                    {
                        SendNavigateSignal(gameIdentity);
                    }
                    else
                    {
                        SendRestoreSignal();
                    }
                    return true;
                }
                else
                {
                    //无其他进程获取了mutex, 点击进程自己, 正常启动
                    StartPipeServer();
                }
            }
            catch (Exception e)
            {
                // A failure here falls through to return false, so this process starts as if it
                // were the first one.
                _mutex = null;
                _logger.LogError("IsAlreadyRunning exception new mutex:" + e.ToString());
            }
            return false;
        }

        /// <summary>
        /// Checks IsValueCreated so that shutdown never builds the instance just to release it.
        /// </summary>
        public static void Release()
        {
            if(_lazyInstance.IsValueCreated)
            {
                Instance.ReleaseMutex();
            }
        }

        private void ReleaseMutex()
        {
            try
            {
                if (_mutex != null)
                {
                    // Mutex.ReleaseMutex throws if called from a thread other than the one that
                    // created the mutex; that exception is logged below.
                    _mutex.ReleaseMutex();
                    _mutex.Dispose();
                    _mutex = null;
                }
            }
            catch (Exception e)
            {
                _logger.LogError("ReleaseMutex exception", e);
            }
        }

        /// <summary>
        /// Runs as a background thread so the endless loop does not keep the process alive after
        /// the app exits.
        /// </summary>
        private void StartPipeServer()
        {
            new Thread(() =>
            {
                // Grants read and write to the World SID, so clients running under any account on
                // the machine can connect.
                var pipeSecurity = new PipeSecurity();
                pipeSecurity.AddAccessRule(
                    new PipeAccessRule(
                        new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                        PipeAccessRights.ReadWrite,
                        AccessControlType.Allow));
                // Each pass serves exactly one connection and then disposes the pipe; the next
                // pass creates a new pipe. Exceptions are swallowed and the loop starts again.
                while (true)
                {
                    try
                    {
                        // At most one server instance, in byte mode, with buffer sizes of 0, which
                        // uses the system defaults.
                        using (NamedPipeServerStream pipeServer = NamedPipeServerStreamAcl.Create(
                                                                      MutexName,
                                                                      PipeDirection.In,
                                                                      1,
                                                                      PipeTransmissionMode.Byte,
                                                                      PipeOptions.None,
                                                                      0,
                                                                      0,
                                                                      pipeSecurity))
                        {
                            pipeServer.WaitForConnection();
                            using (StreamReader reader = new StreamReader(pipeServer))
                            {
                                // Only the first line is read; any line that matches neither
                                // command is ignored.
                                string command = reader.ReadLine();
                                if (command == "RestoreWindow")
                                {
                                    // Invoke blocks this thread until the UI work has finished, so
                                    // the next connection is accepted only after the window has
                                    // been handled.
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        if (Application.Current.MainWindow != null)
                                        {
                                            RestoreWindow(Application.Current.MainWindow);
                                        }
                                    });
                                }
                                else if (command != null && command.StartsWith("NavigateToGame:"))
                                {
                                    // For "NavigateToGame:abc" this yields "abc"; everything after
                                    // the prefix is taken as the identity.
                                    string gameIdentity = command.Substring("NavigateToGame:".Length);
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        if (Application.Current.MainWindow != null)
                                        {
                                            RestoreWindow(Application.Current.MainWindow);
                                        }
                                        // Raised even when there is no main window to restore.
                                        OnNavigateToGame?.Invoke(gameIdentity);
                                    });
                                }
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                    }
                }
            })
            { IsBackground = true }.Start();
        }

        //点击hook进程
        private void SendRestoreSignal()
        {
            try
            {
                using (NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", MutexName, PipeDirection.Out))
                {
                    // Waits at most 500 ms. If the first instance is not waiting on the pipe,
                    // Connect throws, the error is logged, and the signal is lost.
                    pipeClient.Connect(500);
                    using (StreamWriter writer = new StreamWriter(pipeClient))
                    {
                        // Disposing the writer flushes and closes the pipe, which ends the
                        // server's ReadLine.
                        writer.WriteLine("RestoreWindow");
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError("SendRestoreSignal exception", e);
            }
        }

        //按游戏跳转的点击hook进程
        private void SendNavigateSignal(string gameIdentity)
        {
            try
            {
                using (NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", MutexName, PipeDirection.Out))
                {
                    pipeClient.Connect(500);
                    using (StreamWriter writer = new StreamWriter(pipeClient))
                    {
                        // The prefix must match the one the server strips in StartPipeServer.
                        writer.WriteLine("NavigateToGame:" + gameIdentity);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError("SendNavigateSignal exception", e);
            }
        }

        //恢复到前台
        private void RestoreWindow(Window window)
        {
            // Show and ShowInTaskbar bring back a window that was hidden to the tray as well as
            // one that was minimized.
            if (!window.ShowInTaskbar)
            {
                window.ShowInTaskbar = true;
            }
            window.Show();

            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }

            // Turning Topmost on and then off brings the window above others without leaving it
            // pinned on top.
            window.Topmost = true;
            window.Activate();
            window.Topmost = false;
            window.Focus();
        }
    }
}
