/*
 * Pairs a sleep-timeout minute count with its display label, which ToString returns.
 */
namespace GSPROController.ViewModels;

public sealed class SleepTimeoutOption
{
    public const int CustomSentinel = -1;

    public int Minutes { get; }
    public string Label { get; }
    /// <summary>
    /// True only when Minutes is -1.
    /// </summary>
    public bool IsCustom => Minutes == CustomSentinel;

    public SleepTimeoutOption(int minutes, string label)
    {
        Minutes = minutes;
        Label = label;
    }

    public override string ToString() => Label;
}
