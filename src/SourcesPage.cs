/*
 * Renders a page listing imported document sources and lets the user import files, enable or
 * disable, delete, set each source's purpose and link it to playbooks. The render tree is built by
 * hand with literal sequence numbers, and every tag, attribute name and text fragment comes from
 * ResourceStrings by numeric key. Playbooks are loaded once at initialization, while the source
 * list is reloaded by RefreshSourcesAsync. Each edit handler changes a DocumentEntry, saves or
 * deletes it through MemoryRepository, then calls RefreshSourcesAsync, so the list shown after an
 * edit is the one read back from the repository rather than the edited object.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Maui.Storage;

[Route("/sources")]
public sealed partial class SourcesPage : ComponentBase
{
    /// <summary>
    /// Filled once in OnInitializedAsync from Playbooks.GetItems and read for the per-source
    /// playbook buttons. RefreshSourcesAsync does not reload it, so it changes only when the page
    /// is initialized again.
    /// </summary>
    private IReadOnlyList<PersonaPreset> playbooks = Array.Empty<PersonaPreset>();
    /// <summary>
    /// Starts as an empty array, so the field holds a list and not null before the first load
    /// finishes.
    /// </summary>
    private IReadOnlyList<DocumentEntry> sources = Array.Empty<DocumentEntry>();
    /// <summary>
    /// True while ImportFilesAsync runs. It is passed as an attribute value to each import button
    /// and selects the icon and label of the header button.
    /// </summary>
    private bool isImporting;
    /// <summary>
    /// A null or empty value hides the error banner. ImportFilesAsync resets it to null at the
    /// start of each import and may fill it with several messages joined by Environment.NewLine.
    /// </summary>
    private string? importError;

    /// <summary>
    /// Produces, in order: the page title, a header with the import button, an optional error
    /// banner, an optional warning, a summary card, and then either an empty state or the source
    /// list with a refresh footer. Sequence numbers are fixed per code location, so the diff can
    /// match frames between renders. Inside the loops, every row reuses the same numbers, and no
    /// key is set, so rows are matched by position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The title content comes from RenderPageTitle and is passed to PageTitle as a render
        // fragment, not as plain text.
        builder.AddAttribute(1, ResourceStrings.Get(1651077023), new RenderFragment(RenderPageTitle));
        builder.CloseComponent();
        builder.AddMarkupContent(3, ResourceStrings.Get(1651111624));
        builder.OpenElement(4, ResourceStrings.Get(1651111217));
        builder.AddAttribute(5, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651111202));
        builder.AddMarkupContent(6, ResourceStrings.Get(1651011511));
        builder.OpenElement(7, ResourceStrings.Get(1651075987));
        builder.AddAttribute(8, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651083874));
        builder.OpenElement(9, ResourceStrings.Get(1651075815));
        builder.AddAttribute(10, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651081376));
        // The callback is created with this component as its receiver, so the component renders
        // again when ImportFilesAsync yields at its first await and again when it completes. That
        // is how the busy icon and label appear during an import.
        builder.AddAttribute(11, ResourceStrings.Get(1651098776), EventCallback.Factory.Create<MouseEventArgs>(this, ImportFilesAsync));
        builder.AddAttribute(12, ResourceStrings.Get(1651110979), isImporting);
        builder.OpenComponent<IconComponent>(13);
        builder.AddComponentParameter(14, ResourceStrings.Get(1651076137), isImporting ? ResourceStrings.Get(1651089233) : ResourceStrings.Get(1651086206));
        builder.AddComponentParameter(15, ResourceStrings.Get(1651076108), 14);
        builder.CloseComponent();
        builder.AddMarkupContent(16, ResourceStrings.Get(1651076561));
        // The button text switches on isImporting, like the icon parameter above it.
        builder.AddContent(17, isImporting ? ResourceStrings.Get(1651010895) : ResourceStrings.Get(1651010911));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(18, ResourceStrings.Get(1651111624));
        builder.OpenElement(19, ResourceStrings.Get(1651075987));
        builder.AddAttribute(20, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651099378));

        // The pattern match fails for null and for an empty string, so only a message with at
        // least one character shows the banner.
        if (importError is { Length: > 0 })
        {
            builder.OpenElement(21, ResourceStrings.Get(1651075987));
            builder.AddAttribute(22, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651106923));
            builder.OpenComponent<IconComponent>(23);
            builder.AddComponentParameter(24, ResourceStrings.Get(1651076137), ResourceStrings.Get(1651055783));
            builder.AddComponentParameter(25, ResourceStrings.Get(1651076108), 16);
            builder.AddComponentParameter(26, ResourceStrings.Get(1651076219), ResourceStrings.Get(1651106956));
            builder.CloseComponent();
            builder.AddMarkupContent(27, ResourceStrings.Get(1651076561));
            builder.OpenElement(28, ResourceStrings.Get(1651055949));
            builder.AddAttribute(29, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651010986));
            // AddContent writes the message as text, not markup, so file names and exception
            // messages inside it are not parsed as HTML.
            builder.AddContent(30, importError);
            builder.CloseElement();
            builder.AddMarkupContent(31, ResourceStrings.Get(1651076561));
            builder.OpenElement(32, ResourceStrings.Get(1651075815));
            builder.AddAttribute(33, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651011045));
            // The dismiss button calls DismissImportError. It has no other effect on the list.
            builder.AddAttribute(34, ResourceStrings.Get(1651098776), EventCallback.Factory.Create<MouseEventArgs>(this, DismissImportError));
            builder.AddContent(35, ResourceStrings.Get(1651085956));
            builder.CloseElement();
            builder.CloseElement();
        }

        // The warning appears only when some sources are visible but HasUsableSources reports
        // none. It offers a second import button bound to the same handler and busy flag as the
        // header button.
        if (VisibleSources().Count > 0 && !HasUsableSources())
        {
            builder.OpenElement(36, ResourceStrings.Get(1651075987));
            builder.AddAttribute(37, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651011018));
            builder.OpenComponent<IconComponent>(38);
            builder.AddComponentParameter(39, ResourceStrings.Get(1651076137), ResourceStrings.Get(1651061457));
            builder.AddComponentParameter(40, ResourceStrings.Get(1651076108), 16);
            builder.AddComponentParameter(41, ResourceStrings.Get(1651076219), ResourceStrings.Get(1651012695));
            builder.CloseComponent();
            builder.AddMarkupContent(42, ResourceStrings.Get(1651076561));
            builder.AddMarkupContent(43, ResourceStrings.Get(1651010665));
            builder.OpenElement(44, ResourceStrings.Get(1651075815));
            builder.AddAttribute(45, ResourceStrings.Get(1651075993), ResourceStrings.Get(1650988005));
            builder.AddAttribute(46, ResourceStrings.Get(1651098776), EventCallback.Factory.Create<MouseEventArgs>(this, ImportFilesAsync));
            builder.AddAttribute(47, ResourceStrings.Get(1651110979), isImporting);
            builder.AddContent(48, ResourceStrings.Get(1650987973));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(49, ResourceStrings.Get(1651075987));
        builder.AddAttribute(50, ResourceStrings.Get(1651075993), ResourceStrings.Get(1650987578));
        builder.OpenElement(51, ResourceStrings.Get(1651075987));
        builder.AddAttribute(52, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651054717));
        builder.OpenComponent<IconComponent>(53);
        builder.AddComponentParameter(54, ResourceStrings.Get(1651076137), ResourceStrings.Get(1651054362));
        builder.AddComponentParameter(55, ResourceStrings.Get(1651076108), 16);
        builder.AddComponentParameter(56, ResourceStrings.Get(1651076219), ResourceStrings.Get(1651055366));
        builder.CloseComponent();
        builder.AddMarkupContent(57, ResourceStrings.Get(1651076561));
        builder.OpenElement(58, ResourceStrings.Get(1651075987));
        builder.AddAttribute(59, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651055939));
        builder.AddMarkupContent(60, ResourceStrings.Get(1650987537));
        builder.AddMarkupContent(61, ResourceStrings.Get(1650987591));
        // The enabled count and the token total appear only when at least one source is visible.
        if (VisibleSources().Count > 0)
        {
            builder.OpenElement(62, ResourceStrings.Get(1651055949));
            builder.AddAttribute(63, ResourceStrings.Get(1651075993), ResourceStrings.Get(1650987235));
            builder.AddContent(64, CountEnabledSources());
            builder.AddMarkupContent(65, ResourceStrings.Get(1650988851));
            // The total is formatted with a format string taken from ResourceStrings, and that
            // same key is used for each source's own estimate below.
            builder.AddContent(66, TotalEstimatedTokens().ToString(ResourceStrings.Get(1651111546)));
            builder.AddMarkupContent(67, ResourceStrings.Get(1650988833));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Zero visible sources gives the empty state with its own import button. Otherwise, the
        // list and the refresh footer are built.
        if (VisibleSources().Count == 0)
        {
            builder.OpenElement(68, ResourceStrings.Get(1651075987));
            builder.AddAttribute(69, ResourceStrings.Get(1651075993), ResourceStrings.Get(1650988977));
            builder.OpenElement(70, ResourceStrings.Get(1651075987));
            builder.AddAttribute(71, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651082611));
            builder.OpenElement(72, ResourceStrings.Get(1651076514));
            builder.AddAttribute(73, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651087124));
            builder.OpenComponent<IconComponent>(74);
            builder.AddComponentParameter(75, ResourceStrings.Get(1651076137), ResourceStrings.Get(1651061457));
            builder.AddComponentParameter(76, ResourceStrings.Get(1651076108), 20);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(77, ResourceStrings.Get(1651053183));
            builder.AddMarkupContent(78, ResourceStrings.Get(1650988949));
            builder.AddMarkupContent(79, ResourceStrings.Get(1650988995));
            builder.OpenElement(80, ResourceStrings.Get(1651075815));
            builder.AddAttribute(81, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651091276));
            builder.AddAttribute(82, ResourceStrings.Get(1651098776), EventCallback.Factory.Create<MouseEventArgs>(this, ImportFilesAsync));
            builder.AddAttribute(176, ResourceStrings.Get(1651110979), isImporting);
            builder.OpenComponent<IconComponent>(83);
            builder.AddComponentParameter(84, ResourceStrings.Get(1651076137), ResourceStrings.Get(1651086206));
            builder.AddComponentParameter(85, ResourceStrings.Get(1651076108), 13);
            builder.CloseComponent();
            builder.AddMarkupContent(86, ResourceStrings.Get(1650988370));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(87, ResourceStrings.Get(1651075987));
            builder.AddAttribute(88, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651053781));
            // One card per visible source. Each card holds an icon, the title, the kind label, a
            // token estimate or a fixed marker, the file name, then either the import error or the
            // purpose and playbook controls, and finally the toggle and delete buttons.
            foreach (var source in VisibleSources())
            {
                builder.OpenElement(89, ResourceStrings.Get(1651075987));
                builder.AddAttribute(90, ResourceStrings.Get(1651075993), ResourceStrings.Get(1650988452));
                builder.OpenElement(91, ResourceStrings.Get(1651076514));
                // The icon wrapper's value joins a base string with one of two suffixes, chosen by
                // whether ImportError is null.
                builder.AddAttribute(92, ResourceStrings.Get(1651075993), ResourceStrings.Get(1650988533) + (source.ImportError == null ? ResourceStrings.Get(1650988151) : ResourceStrings.Get(1650988091)));
                builder.OpenComponent<IconComponent>(93);
                builder.AddComponentParameter(94, ResourceStrings.Get(1651076137), GetSourceIcon(source));
                builder.AddComponentParameter(95, ResourceStrings.Get(1651076108), 15);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(96, ResourceStrings.Get(1651084771));
                builder.OpenElement(97, ResourceStrings.Get(1651075987));
                builder.AddAttribute(98, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651112019));
                builder.OpenElement(99, ResourceStrings.Get(1651075987));
                builder.AddAttribute(100, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651092287));
                builder.OpenElement(101, ResourceStrings.Get(1651076514));
                builder.AddAttribute(102, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651091087));
                builder.AddContent(103, source.Title);
                builder.CloseElement();
                builder.AddMarkupContent(104, ResourceStrings.Get(1651056006));
                builder.OpenElement(105, ResourceStrings.Get(1651076514));
                builder.AddAttribute(106, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651085787));
                builder.AddContent(107, source.KindLabel);
                builder.CloseElement();
                // The token estimate is shown only when ImportError is null. Any non-null value,
                // even an empty string, shows the fixed markup instead.
                if (source.ImportError == null)
                {
                    builder.OpenElement(108, ResourceStrings.Get(1651076514));
                    builder.AddAttribute(109, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651085369));
                    builder.AddContent(110, ResourceStrings.Get(1650988108));
                    builder.AddContent(111, source.EstimatedTokens.ToString(ResourceStrings.Get(1651111546)));
                    builder.AddContent(112, ResourceStrings.Get(1650988212));
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(113, ResourceStrings.Get(1650988198));
                }
                builder.CloseElement();
                builder.AddMarkupContent(114, ResourceStrings.Get(1651091118));
                builder.OpenElement(115, ResourceStrings.Get(1651075987));
                builder.AddAttribute(116, ResourceStrings.Get(1651075993), ResourceStrings.Get(1650988259));
                builder.AddContent(117, source.FileName);
                builder.CloseElement();

                // This branch tests for a non-empty error, while the token branch above tests for
                // null. For an ImportError of "", the card therefore shows the fixed marker with
                // no error text, but still shows the purpose and playbook controls.
                var sourceError = source.ImportError;
                if (sourceError is { Length: > 0 })
                {
                    builder.OpenElement(118, ResourceStrings.Get(1651055949));
                    builder.AddAttribute(119, ResourceStrings.Get(1651075993), ResourceStrings.Get(1650988233));
                    builder.AddContent(120, sourceError);
                    builder.CloseElement();
                }
                else
                {
                    // Disabled sources still get their purpose and playbook controls. The only
                    // difference is one extra markup fragment here.
                    if (!source.Enabled)
                    {
                        builder.AddMarkupContent(121, ResourceStrings.Get(1650989827));
                    }

                    builder.OpenElement(122, ResourceStrings.Get(1651075987));
                    builder.AddAttribute(123, ResourceStrings.Get(1651075993), ResourceStrings.Get(1650989900));
                    builder.AddMarkupContent(124, ResourceStrings.Get(1650989983));
                    // The three purposes are always offered in this order. The attribute under key
                    // 1651109352 is true only for the button that matches the source's current
                    // Purpose.
                    foreach (var purpose in new[] { SourcePurpose.Auto, SourcePurpose.Context, SourcePurpose.Playbook })
                    {
                        builder.OpenElement(125, ResourceStrings.Get(1651075815));
                        builder.AddAttribute(126, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651081498));
                        builder.AddAttribute(127, ResourceStrings.Get(1651109352), source.Purpose == purpose);
                        builder.AddAttribute(128, ResourceStrings.Get(1651075779), DescribePurpose(purpose));
                        // C# foreach variables are fresh on each iteration, so each lambda
                        // captures its own source and purpose pair. For example, the third button
                        // of the second card updates the second source to Playbook.
                        builder.AddAttribute(129, ResourceStrings.Get(1651098776), EventCallback.Factory.Create<MouseEventArgs>(this, () => UpdateSourcePurposeAsync(source, purpose)));
                        builder.AddContent(130, FormatPurpose(purpose));
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    builder.OpenElement(131, ResourceStrings.Get(1651075987));
                    builder.AddAttribute(132, ResourceStrings.Get(1651075993), ResourceStrings.Get(1650989900));
                    builder.AddMarkupContent(133, ResourceStrings.Get(1650990036));
                    builder.OpenElement(134, ResourceStrings.Get(1651075815));
                    builder.AddAttribute(135, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651081498));
                    // This button's state is true exactly when the source has no playbook links.
                    // Clicking it calls ClearSourcePlaybooksAsync.
                    builder.AddAttribute(136, ResourceStrings.Get(1651109352), source.PlaybookIds.Count == 0);
                    builder.AddAttribute(137, ResourceStrings.Get(1651075779), ResourceStrings.Get(1650989681));
                    builder.AddAttribute(138, ResourceStrings.Get(1651098776), EventCallback.Factory.Create<MouseEventArgs>(this, () => ClearSourcePlaybooksAsync(source)));
                    builder.AddMarkupContent(139, ResourceStrings.Get(1650989662));
                    builder.CloseElement();
                    // Every loaded playbook gets a button on every card, including cards whose
                    // purpose is Context.
                    foreach (var playbook in playbooks)
                    {
                        builder.OpenElement(140, ResourceStrings.Get(1651075815));
                        builder.AddAttribute(141, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651081498));
                        // Membership is checked without regard to case, matching the comparison in
                        // ToggleSourcePlaybookAsync. A stored "Sales" therefore marks the button
                        // of a playbook whose Id is "sales".
                        builder.AddAttribute(142, ResourceStrings.Get(1651109352), source.PlaybookIds.Contains(playbook.Id, StringComparer.OrdinalIgnoreCase));
                        builder.AddAttribute(143, ResourceStrings.Get(1651098776), EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleSourcePlaybookAsync(source, playbook.Id)));
                        builder.AddContent(144, playbook.Name);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.AddMarkupContent(145, ResourceStrings.Get(1651084771));
                builder.OpenElement(146, ResourceStrings.Get(1651075987));
                builder.AddAttribute(147, ResourceStrings.Get(1651075993), ResourceStrings.Get(1650989698));
                builder.OpenElement(148, ResourceStrings.Get(1651075815));
                builder.AddAttribute(149, ResourceStrings.Get(1651075993), ResourceStrings.Get(1650989803));
                // The text passed under this key depends on Enabled, as do the icon name and the
                // icon parameter further down.
                builder.AddAttribute(150, ResourceStrings.Get(1651075779), source.Enabled ? ResourceStrings.Get(1650989375) : ResourceStrings.Get(1650989761));
                // The attribute under key 1651110979 receives true for any non-null ImportError,
                // the same test the token branch uses.
                builder.AddAttribute(151, ResourceStrings.Get(1651110979), source.ImportError != null);
                builder.AddAttribute(152, ResourceStrings.Get(1651098776), EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleSourceAsync(source)));
                builder.OpenComponent<IconComponent>(153);
                builder.AddComponentParameter(154, ResourceStrings.Get(1651076137), source.Enabled ? ResourceStrings.Get(1651076116) : ResourceStrings.Get(1651076098));
                builder.AddComponentParameter(155, ResourceStrings.Get(1651076108), 14);
                builder.AddComponentParameter(156, ResourceStrings.Get(1651076219), source.Enabled ? ResourceStrings.Get(1651076186) : ResourceStrings.Get(1651076199));
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(157, ResourceStrings.Get(1651053547));
                builder.OpenElement(158, ResourceStrings.Get(1651075815));
                builder.AddAttribute(159, ResourceStrings.Get(1651075993), ResourceStrings.Get(1650989803));
                builder.AddAttribute(160, ResourceStrings.Get(1651075779), ResourceStrings.Get(1651095373));
                // The click deletes the source at once through DeleteSourceAsync. There is no
                // confirmation step.
                builder.AddAttribute(161, ResourceStrings.Get(1651098776), EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteSourceAsync(source)));
                builder.OpenComponent<IconComponent>(162);
                builder.AddComponentParameter(163, ResourceStrings.Get(1651076137), ResourceStrings.Get(1651100735));
                builder.AddComponentParameter(164, ResourceStrings.Get(1651076108), 14);
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(165, ResourceStrings.Get(1651075987));
            builder.AddAttribute(166, ResourceStrings.Get(1651075993), ResourceStrings.Get(1650989339));
            builder.OpenElement(167, ResourceStrings.Get(1651075815));
            builder.AddAttribute(168, ResourceStrings.Get(1651075993), ResourceStrings.Get(1651111965));
            // The refresh button reloads the list from the repository and invalidates
            // ContentSource, the same as after any edit.
            builder.AddAttribute(169, ResourceStrings.Get(1651098776), EventCallback.Factory.Create<MouseEventArgs>(this, RefreshSourcesAsync));
            builder.OpenComponent<IconComponent>(170);
            builder.AddComponentParameter(171, ResourceStrings.Get(1651076137), ResourceStrings.Get(1651108940));
            builder.AddComponentParameter(172, ResourceStrings.Get(1651076108), 13);
            builder.CloseComponent();
            builder.AddMarkupContent(173, ResourceStrings.Get(1650989438));
            builder.CloseElement();
            builder.AddMarkupContent(174, ResourceStrings.Get(1651076561));
            builder.AddMarkupContent(175, ResourceStrings.Get(1650989388));
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Settings load first, then playbooks are refreshed and snapshotted into the field, then
    /// sources are loaded. A first render happens while this is still awaiting, using the initial
    /// empty playbook array.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await Settings.LoadAsync();
        await Playbooks.RefreshAsync();
        playbooks = Playbooks.GetItems();
        await RefreshSourcesAsync();
    }

    /// <summary>
    /// Imports the picked files one at a time and gathers a message for each file that could not be
    /// imported. For example, if three files are picked, the second has no FullPath and the third
    /// comes back with ImportError "x", the result is two lines in pick order: the second file's
    /// name with "selected file has no local path.", then the third file's name with "x". The list
    /// is reloaded once, after the batch.
    /// </summary>
    private async Task ImportFilesAsync()
    {
        // These are set before the first await, so the render triggered when the picker starts
        // already shows the busy state and no old error.
        isImporting = true;
        importError = null;
        var errors = new List<string>();

        try
        {
            // If the picker yields null, nothing is imported, no refresh happens, and only the
            // finally block runs.
            var files = await FilePicker.Default.PickMultipleAsync(new PickOptions { PickerTitle = "Select source files" });
            if (files is not null)
            {
                foreach (var file in files)
                {
                    if (file is null)
                    {
                        continue;
                    }

                    // A file without a local path cannot be passed to ImportSourceAsync, so it is
                    // recorded and skipped. The files after it are still imported.
                    if (string.IsNullOrWhiteSpace(file.FullPath))
                    {
                        errors.Add($"{file.FileName}: selected file has no local path.");
                        continue;
                    }

                    // Each import is awaited before the next one starts. A failure reported on the
                    // returned entry becomes a message, while a thrown exception ends the loop and
                    // goes to the catch block.
                    var imported = await MemoryRepository.ImportSourceAsync(file.FullPath);
                    if (imported.ImportError is { Length: > 0 })
                    {
                        errors.Add($"{imported.FileName}: {imported.ImportError}");
                    }
                }

                if (errors.Count > 0)
                {
                    // All collected messages are joined into one string, one per line.
                    importError = string.Join(Environment.NewLine, errors);
                }

                // A single refresh after the loop shows every file imported in this batch,
                // including those that carry an ImportError.
                await RefreshSourcesAsync();
            }
        }
        catch (Exception ex)
        {
            // The files imported before the failure are shown, with the errors collected so far.
            importError = string.Join(Environment.NewLine, errors.Append("Import failed. " + ex.Message));
            await RefreshSourcesAsync();
        }
        finally
        {
            // Runs on success, on cancel and on failure, so the busy state is cleared in every
            // case before the component renders again.
            isImporting = false;
        }
    }

    /// <summary>
    /// Flips Enabled on the entry taken from the current list, saves it, then reloads. If the save
    /// throws, the reload is skipped and the entry shown keeps the flipped value.
    /// </summary>
    private async Task ToggleSourceAsync(DocumentEntry source)
    {
        source.Enabled = !source.Enabled;
        await MemoryRepository.SaveSourceAsync(source);
        await RefreshSourcesAsync();
    }

    /// <summary>
    /// Choosing Context also removes every playbook link. Choosing Auto or Playbook keeps the
    /// links. For example, a source linked to two playbooks and switched to Context is saved with
    /// none.
    /// </summary>
    private async Task UpdateSourcePurposeAsync(DocumentEntry source, SourcePurpose purpose)
    {
        source.Purpose = purpose;
        if (purpose == SourcePurpose.Context && source.PlaybookIds.Count > 0)
        {
            source.PlaybookIds.Clear();
        }

        await MemoryRepository.SaveSourceAsync(source);
        await RefreshSourcesAsync();
    }

    /// <summary>
    /// Looks up the id without regard to case and removes the stored spelling, so a stored "Sales"
    /// is removed when "sales" is clicked. A missing id is added exactly as given.
    /// </summary>
    private async Task ToggleSourcePlaybookAsync(DocumentEntry source, string playbookId)
    {
        var existing = source.PlaybookIds.FirstOrDefault(id => string.Equals(id, playbookId, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            // Removing the instance that was found, not the argument, means the removal does not
            // depend on how PlaybookIds compares strings.
            source.PlaybookIds.Remove(existing);
        }
        else
        {
            source.PlaybookIds.Add(playbookId);
        }

        await MemoryRepository.SaveSourceAsync(source);
        await RefreshSourcesAsync();
    }

    /// <summary>
    /// Empties the links while leaving Purpose unchanged, then saves and reloads like the other
    /// handlers.
    /// </summary>
    private async Task ClearSourcePlaybooksAsync(DocumentEntry source)
    {
        source.PlaybookIds.Clear();
        await MemoryRepository.SaveSourceAsync(source);
        await RefreshSourcesAsync();
    }

    /// <summary>
    /// Deletes by Id only. The reload then drops the card, and because rows have no key, the cards
    /// after it are matched by position.
    /// </summary>
    private async Task DeleteSourceAsync(DocumentEntry source)
    {
        await MemoryRepository.DeleteSourceAsync(source.Id);
        await RefreshSourcesAsync();
    }

    /// <summary>
    /// Every change made on this page ends here, so ContentSource.Invalidate runs after each save,
    /// each delete, and each import batch that reaches a refresh.
    /// </summary>
    private async Task RefreshSourcesAsync()
    {
        SetSources(await MemoryRepository.GetSourcesAsync());
        ContentSource.Invalidate();
    }
}
