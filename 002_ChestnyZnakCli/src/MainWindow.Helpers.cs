/*
 * Holds the lookup tables and small helpers for the main WPF window: navigation key sets,
 * code-column filter and date-field options, a status-chip builder that drives the codes table
 * filter, a visual-tree search for a ScrollViewer, and export formatters. The export helpers read
 * a row's header-keyed dictionary and return null when a header is absent or its text does not
 * parse, so callers get no value instead of raw text. Private records shape rows for product
 * summaries, label templates and ordered-code lookups.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace ChestnyZnakCli;

public partial class MainWindow : Window
{
    /// <summary>
    /// Both sets compare ordinally, so a key that differs only in letter case is not a member.
    /// </summary>
    private static readonly HashSet<string> NeverHiddenNav = new(StringComparer.Ordinal) { j.daltedor.vre(), j.daltedor.vrf(), j.daltedor.vrg(), j.daltedor.vrh() };
    private static readonly HashSet<string> SystemNav = new(StringComparer.Ordinal) { j.daltedor.vri(), j.daltedor.vrj(), j.daltedor.vrk(), j.daltedor.vrl(), j.daltedor.vrm() };

    /// <summary>
    /// Each entry pairs a column key with its display name, and the array keeps that order.
    /// </summary>
    private static readonly CodeColumnFilterItem[] CodeColumnFilters =
    [
        new(j.daltedor.sbg(), j.daltedor.vpm()),
        new(j.daltedor.sfc(), j.daltedor.qjd()),
        new(j.daltedor.vpb(), j.daltedor.rww()),
        new(j.daltedor.ucr(), j.daltedor.ucs()),
        new(j.daltedor.rue(), j.daltedor.sbk()),
        new(j.daltedor.sak(), j.daltedor.sal()),
        new(j.daltedor.rud(), j.daltedor.rht()),
        new(j.daltedor.sbm(), j.daltedor.sbn()),
        new(j.daltedor.vpf(), j.daltedor.twk()),
        new(j.daltedor.stn(), j.daltedor.twl()),
        new(j.daltedor.sao(), j.daltedor.twm()),
        new(j.daltedor.vpc(), j.daltedor.twn()),
        new(j.daltedor.vph(), j.daltedor.sar()),
        new(j.daltedor.vpi(), j.daltedor.qqb()),
        new(j.daltedor.sbz(), j.daltedor.sca()),
        new(j.daltedor.scb(), j.daltedor.rsg()),
        new(j.daltedor.rsd(), j.daltedor.sbs()),
        new(j.daltedor.sbt(), j.daltedor.sbu()),
        new(j.daltedor.vpd(), j.daltedor.tws()),
        new(j.daltedor.vpj(), j.daltedor.twt()),
        new(j.daltedor.uht(), j.daltedor.sbw()),
        new(j.daltedor.sbx(), j.daltedor.sby()),
        new(j.daltedor.vpg(), j.daltedor.two()),
        new(j.daltedor.vpe(), j.daltedor.twp()),
        new(j.daltedor.vke(), j.daltedor.twq()),
    ];

    private static readonly List<DateFieldItem> DateFieldOptions =
    [
        new(j.daltedor.rwa(), j.daltedor.twk()),
        new(j.daltedor.vrn(), j.daltedor.sbn()),
        new(j.daltedor.vro(), j.daltedor.vrp()),
        new(j.daltedor.pns(), j.daltedor.sbp()),
    ];

    private void AddStatusChip(string status, string text)
    {
        // The shared GroupName makes all chips one radio group, so checking one unchecks the
        // others; IsChecked starts true only for the chip whose status equals _statusChip.
        var chip = new RadioButton
        {
            Content = text,
            Tag = status,
            GroupName = j.daltedor.vrq(),
            IsChecked = status == _statusChip,
            Margin = new Thickness(0, 0, 6, 4),
        };
        chip.Style = (Style)FindResource(j.daltedor.vrr());
        chip.Checked += (_, _) =>
        {
            // While _buildingChips is set, a chip becoming checked changes neither the stored
            // status nor the table filter.
            if (_buildingChips)
                return;
            _statusChip = status;
            RefreshCodesTableFilter();
        };
        CodeStatusChips.Children.Add(chip);
    }

    /// <summary>
    /// Finds the first ScrollViewer in the visual tree, starting with the root itself.
    /// </summary>
    internal static ScrollViewer? FindScrollViewer(DependencyObject root)
    {
        if (root is ScrollViewer sv)
            return sv;
        // The search is depth-first, so a ScrollViewer deep inside an earlier child wins over one
        // directly under a later child.
        int n = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (FindScrollViewer(child) is { } found)
                return found;
        }
        return null;
    }

    internal static string JoinSelectedValues(List<string> values)
    {
        // A null or empty list yields a fixed fallback string instead of an empty join.
        if (values == null || values.Count <= 0)
            return j.daltedor.vfx();

        return string.Join(j.daltedor.plb(), values);
    }

    private static string? GetExportValue(string header, ref DisplayRowValues values)
    {
        // A header missing from the row gives null rather than throwing.
        return values.values.TryGetValue(header, out var value) ? value : null;
    }

    private static string? FormatExportDateTime(string header, ref DisplayRowValues values)
    {
        var value = GetExportValue(header, ref values);
        // Empty or missing text skips parsing; parsing uses a fixed culture, not the machine's,
        // and the result is rewritten in one output format with a suffix.
        if (value is { Length: > 0 } && DateTime.TryParse(value, new CultureInfo(j.daltedor.rxd()), DateTimeStyles.None, out var parsed))
            return parsed.ToString(j.daltedor.vrt()) + j.daltedor.vru();

        return null;
    }

    private static string? FormatExportDate(string header, ref DisplayRowValues values)
    {
        var value = GetExportValue(header, ref values);
        // TryParseExact fails on null, and it accepts either of two formats. A value in the second
        // format still comes out in the first, so dates are normalized.
        if (!DateTime.TryParseExact(value, new[] { j.daltedor.rjh(), j.daltedor.scr() }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            return null;

        return parsed.ToString(j.daltedor.rjh(), CultureInfo.InvariantCulture) + j.daltedor.vrv();
    }

    private sealed record ProductSummaryRow(int Number, string Gtin, string Name, int Total, string ByStatus);

    private sealed record LabelTemplateRow(string Name, LabelLayoutSettings Layout, bool IsActive);

    private sealed record OrderedCodeHit(CodePoolEntry Entry)
    {
        /// <summary>
        /// Every occurrence of one substring in the stored code is replaced for display.
        /// </summary>
        public string Code => Entry.Code.Replace(j.daltedor.rvk(), j.daltedor.ple());

        public string Details =>
            $"{j.daltedor.vdg()}{Entry.Gtin}{j.daltedor.aazb()}{Entry.ReceivedAt.ToString(j.daltedor.scr())}"
            + (Entry.PrintCount <= 0 ? j.daltedor.aazc() : $"{j.daltedor.aazd()}{Entry.PrintCount}{j.daltedor.aaze()}");
    }

    public sealed record WorkspaceTabItem(string Key, string Title, Brush Background);

    private sealed partial record CodeColumnFilterItem(string Key, string DisplayName);
}
