/*
 * Class strings for the spinner, built from its Flat, Inline and Size values, and the toggle's
 * spoken on/off label.
 */
using Microsoft.AspNetCore.Components;

public sealed partial class LoadingSpinner
{
    [Parameter]
    public bool Inline { get; set; }

    private string GetContainerClass() => "spinner-container" + (Flat ? " flat" : string.Empty) + (Inline ? " inline" : string.Empty);

    /// <summary>
    /// Size "sm", as ExchangeRow passes it, gives "spinner spinner-sm".
    /// </summary>
    private string GetSpinnerClass() => "spinner spinner-" + Size;
}

public sealed partial class ToggleSwitch
{
    /// <summary>The switch's state as the button announces it.</summary>
    private string AccessibleLabel() => Label + (Value ? ": on" : ": off");
}
