/*
 * Names the three states a tracked sample can be in.
 */
using System.Timers;
using System.Windows;
using System.Windows.Controls;


namespace MassLynxSampleMonitor
{
    public enum SampleStatus
    {
        Queued,
        Available,
        Locked
    }
}
