// Stand-in for the game's UI: alerts (AlertDec with its AlertWorker and EventSeverityDec) and the
// alert panel, which lists the alerts whose worker says they should display.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ascent.UI
{
    public class EventSeverityDec : Dec.Dec { }

    public class AlertDec : Dec.Dec
    {
        public string Label;
        public string Description;
        public AlertWorker Worker;
        public EventSeverityDec Severity;
    }

    public abstract class AlertWorker
    {
        public virtual bool ShouldDisplay() => false;
        public virtual void OnClick() { }
    }

    public static class AlertsPanel
    {
        /// <summary>The alerts on screen now: a severity set and the worker saying yes.</summary>
        public static IEnumerable<AlertDec> Shown() =>
            Dec.Database<AlertDec>.List.Where(a => a.Severity != null && a.Worker != null && a.Worker.ShouldDisplay()).ToList();

        /// <summary>Clicks the shown alert with this label or dec name (case-insensitive).</summary>
        public static bool Click(string labelOrDecName)
        {
            var alert = Shown().FirstOrDefault(a =>
                string.Equals(a.Label, labelOrDecName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(a.DecName, labelOrDecName, StringComparison.OrdinalIgnoreCase));
            if (alert == null) return false;
            alert.Worker.OnClick();
            return true;
        }
    }
}
