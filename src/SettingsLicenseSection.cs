// The licence section of the settings page: status, key input and the activate, check and reload buttons.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

public sealed partial class SettingsPage
{
    private sealed partial class SessionRouteCapture
    {
        /// <summary>
        /// Renders the status block, then the key input, the three action buttons and the status
        /// message. Sequence numbers are fixed at each call site, so the optional paragraphs inside
        /// the status div keep their own numbers whether or not they appear. Each button gets its
        /// own region, starting at 15, 20 or 25.
        /// </summary>
        public void Render(RenderTreeBuilder builder)
        {
            // One flag disables all three buttons, so none can be pressed while an activation or a
            // licence check is under way.
            bool busy = Owner._isActivating || Info.IsRefreshing;
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "license-status");
            builder.OpenElement(2, "p");
            builder.AddContent(3, $"Plan: {Info.Tier} ({(Info.IsLicensed ? "licensed" : "not licensed")})");
            builder.CloseElement();
            if (Info.ExpiresAt is { } expiresAt)
            {
                builder.OpenElement(4, "p");
                // The date is converted to local time first, and :d then gives the short date of
                // the current culture.
                builder.AddContent(5, $"Expires: {expiresAt.LocalDateTime:d}");
                builder.CloseElement();
            }
            if (!string.IsNullOrWhiteSpace(Info.Message))
            {
                builder.OpenElement(6, "p");
                builder.AddContent(7, Info.Message);
                builder.CloseElement();
            }
            if (Info.IsRefreshing)
            {
                builder.OpenElement(8, "p");
                builder.AddContent(9, "Checking the licence…");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(10, "input");
            builder.AddAttribute(11, "type", "text");
            builder.AddAttribute(12, "placeholder", "Licence key");
            builder.AddAttribute(13, "value", Owner._keyInput);
            // The binder writes each keystroke to the owner's _keyInput, and the value attribute
            // above shows that text again on the next render.
            builder.AddAttribute(14, "oninput", EventCallback.Factory.CreateBinder(Owner, value => Owner._keyInput = value, Owner._keyInput));
            builder.CloseElement();
            AddButton(builder, 15, "Activate", EventCallback.Factory.Create(Owner, Owner.ActivateKeyAsync), busy);
            AddButton(builder, 20, "Check status", EventCallback.Factory.Create(Owner, Owner.RefreshKeyStatusAsync), busy);
            AddButton(builder, 25, "Reload licence", EventCallback.Factory.Create(Owner, Owner.InitializeLicenseAsync), busy);

            builder.OpenComponent<StatusMessage>(30);
            // Ok is the inverse of the error flag, so the message shows as success unless the last
            // key action set _keyStatusIsError.
            builder.AddComponentParameter(31, nameof(StatusMessage.Ok), !Owner._keyStatusIsError);
            builder.AddComponentParameter(32, nameof(StatusMessage.Text), Owner._keyStatusMessage);
            builder.CloseComponent();
        }

        private static void AddButton(RenderTreeBuilder builder, int sequence, string text, EventCallback onClick, bool disabled)
        {
            // The region gives the button's sequence numbers, 0 to 4, their own scope, so every
            // call can reuse them without clashing with the caller's numbers.
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            builder.AddAttribute(2, "disabled", disabled);
            builder.AddAttribute(3, "onclick", onClick);
            builder.AddContent(4, text);
            builder.CloseElement();
            builder.CloseRegion();
        }
    }
}
