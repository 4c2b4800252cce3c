/*
 * Runs one mixer per session: a named auto-reset event detects an earlier instance and carries its
 * request to bring the window forward, while the diagnostic and probe flags exit with their result
 * code instead.
 */
using System.Threading;
using System.Windows;
#pragma warning disable CA1416 // Windows is this composition-audio host's only platform.
#nullable disable

namespace Separatit;

public partial class App : Application
{
  private EventWaitHandle showMixer;
  private RegisteredWaitHandle listener;

  protected override void OnStartup(StartupEventArgs e)
  {
    base.OnStartup(e);
    if (e.Args is [string testFlag, string gpuLogPath]
      && testFlag == "--test-gpu")
    {
      Shutdown(GpuDiagnostics.Run(gpuLogPath));
      return;
    }
    if (e.Args is [string probeFlag, string instrument, string processOut]
      && probeFlag == "--probe")
    {
      Shutdown(VstInstrument.sm_vst_probe(instrument, processOut));
      return;
    }
    showMixer = new EventWaitHandle(false, EventResetMode.AutoReset,
      @"Local\Teltalio.Separatit.ShowMixer", out bool createdByUs);
    // A second launch only signals and exits.
    if (!createdByUs) { showMixer.Set(); Shutdown(); return; }
    var mixer = new MixerWindow();
    MainWindow = mixer;
    mixer.Show();
    // The wait re-arms after every signal and runs on the thread pool, so restoring is marshalled
    // to the UI thread.
    listener = ThreadPool.RegisterWaitForSingleObject(showMixer, (_, _) =>
        Dispatcher.BeginInvoke(() => { if (mixer.IsLoaded) mixer.RestoreWindow(); }),
      null, Timeout.Infinite, false);
  }
  protected override void OnExit(ExitEventArgs e)
  {
    listener?.Unregister(null);
    showMixer?.Dispose();
    base.OnExit(e);
  }
}
