/*
 * Keeps the build, dismantle and blueprint-copy modes tied to a live server link. While any of
 * them is open, Update pings the server. It closes them all when the network is gone, reports
 * inactive, or lets Net.When fall more than six seconds behind.
 */
namespace Architect
{
  internal static class Watch
  {
    private const float Interval = 2f;
    private const float Deadline = 6f;
    private static float nextItem;

    private static bool AssembleOpen() =>
      Build.Phase != Phase.TurnedOff && Build.Phase != Phase.Opening;

    private static bool IsOpen() =>
      AssembleOpen() || Dismantle.IsActive || CopyBlueprint.IsActive;

    internal static void Update()
    {
      if (!IsOpen()) return;
      if (BuildUpgrade.Busy) return;
      if (Net.Local) { Net.Ping(); return; }
      if (ZNet.instance == null || ZRoutedRpc.instance == null)
      {
        TurnOff();
        return;
      }
      // A ping at time 10 sets the next for 12; if Net.When stays at 10, the modes close once time
      // passes 16.
      if (UnityEngine.Time.time >= nextItem)
      {
        nextItem = UnityEngine.Time.time + Interval;
        Net.Ping();
      }
      if (!Net.IsActive)
      {
        TurnOff();
        return;
      }
      if (UnityEngine.Time.time - Net.When > Deadline) TurnOff();
    }

    internal static void TurnOff()
    {
      // Read before closing, so the warning only appears when something was actually open.
      var estava = IsOpen();
      Build.TurnedOffByServer();
      Dismantle.TurnedOffByServer();
      CopyBlueprint.Close();
      VanillaConfirmation.Close();
      if (estava) Plugin.Avisar("You can't do that");
    }

    internal static void TurnOffAssemble()
    {
      if (!AssembleOpen()) return;
      Build.TurnedOffByServer();
      Plugin.Avisar("You can't do that");
    }

    internal static void TurnOffDismantle()
    {
      if (!Dismantle.IsActive) return;
      Dismantle.TurnedOffByServer();
      Plugin.Avisar("You can't do that");
    }
  }
}
