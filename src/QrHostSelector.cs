/*
 * Builds the host options for the QR environment-URL combo box from suggested LAN, WAN and DDNS
 * values. It also turns the combo box's selection or typed text back into a bare host. Each
 * QrHostChoice pairs a labelled display string with the host. ResolveHostText uses both fields, so
 * a label picked from the list is never returned as the host.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace MobileDeviceManager;

/// <summary>Опция за хост в падащия списък за QR „URL към средата“.</summary>
public sealed class QrHostChoice
{
    public string Display { get; }
    public string Host { get; }

    public QrHostChoice(string label, string host)
    {
        Host = (host ?? "").Trim();
        Display = label + ": " + Host;
    }
}

public static class QrHostSelector
{
    public static string NormalizeSuggestion(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var t = value.Trim();
        // A lone "-" counts as no suggestion, just like null or blank input.
        return t is "-" ? "" : t;
    }

    public static List<QrHostChoice> BuildChoices(string? suggestedLan, string? suggestedWan, string? suggestedDdns)
    {
        var lan = NormalizeSuggestion(suggestedLan);
        var wan = NormalizeSuggestion(suggestedWan);
        var ddns = NormalizeSuggestion(suggestedDdns);
        var list = new List<QrHostChoice>();
        // The order is WAN, then DDNS, then LAN. DDNS is skipped if it duplicates WAN or LAN, and
        // LAN is skipped if it equals WAN, ignoring case.
        if (!string.IsNullOrEmpty(wan))
            list.Add(new QrHostChoice("Публичен IP (WAN)", wan));
        if (!string.IsNullOrEmpty(ddns) &&
            !string.Equals(ddns, wan, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(ddns, lan, StringComparison.OrdinalIgnoreCase))
            list.Add(new QrHostChoice("DDNS / DNS име", ddns));
        if (!string.IsNullOrEmpty(lan) && !string.Equals(lan, wan, StringComparison.OrdinalIgnoreCase))
            list.Add(new QrHostChoice("Локален IP (LAN)", lan));
        return list;
    }

    /// <summary>Хост без етикет от падащия списък (само IP/домейн).</summary>
    public static string ResolveHostText(ComboBox cmb, IReadOnlyList<QrHostChoice> choices)
    {
        // If the editable text still shows the selected item's label or host, or is empty, the
        // bare host is returned. Otherwise the user has edited the text, and that edit wins.
        if (cmb.SelectedItem is QrHostChoice sel)
        {
            var t = (cmb.Text ?? "").Trim();
            if (t.Length == 0 || t.Equals(sel.Display, StringComparison.OrdinalIgnoreCase) ||
                t.Equals(sel.Host, StringComparison.OrdinalIgnoreCase))
                return sel.Host;
            return t;
        }

        // With no selection, typed text that matches a choice's label or host is mapped to that
        // host, and any other text is returned as typed.
        var raw = (cmb.Text ?? "").Trim();
        if (string.IsNullOrEmpty(raw)) return "";
        foreach (var c in choices)
        {
            if (raw.Equals(c.Display, StringComparison.OrdinalIgnoreCase)) return c.Host;
            if (raw.Equals(c.Host, StringComparison.OrdinalIgnoreCase)) return c.Host;
        }

        return raw;
    }
}
