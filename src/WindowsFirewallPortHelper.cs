using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using MobileDeviceManager.Services;

namespace MobileDeviceManager;

/// <summary>
/// Входящи TCP правила в защитната стена на Windows през нейния команден ред (netsh advfirewall).
/// Проверката чете без права; добавяне и премахване вървят с повишени права (UAC, runas).
/// </summary>
public static class WindowsFirewallPortHelper
{
    private const int NetshTimeoutMs = 30000;

    /// <summary>
    /// true — защитната стена е изключена за текущия профил или разрешаващо правило покрива порта;
    /// false — няма такова правило или блокиращо правило го покрива; null — неизвестно (netsh липсва
    /// или не отговаря). Изходът на netsh се чете на английски; при друг (локализиран) изход остава
    /// само проверката за правилото на Мениджъра за този порт по име.
    /// </summary>
    public static bool? IsInboundTcpPortEffectivelyAllowed(int port)
    {
        var (stateCode, state) = RunNetsh("advfirewall show currentprofile state");
        if (stateCode < 0)
            return null;
        var stateLine = state.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("State ", StringComparison.OrdinalIgnoreCase));
        if (stateLine != null && stateLine.EndsWith("OFF", StringComparison.OrdinalIgnoreCase))
            return true;

        var (rulesCode, rules) = RunNetsh("advfirewall firewall show rule name=all dir=in verbose");
        if (rulesCode < 0)
            return null;
        var allowed = false;
        var any = false;
        foreach (var rule in ParseRules(rules))
        {
            any = true;
            if (!Is(rule, "Enabled", "Yes") || !(Is(rule, "Protocol", "TCP") || Is(rule, "Protocol", "Any")) ||
                !PortMatches(rule.GetValueOrDefault("LocalPort"), port) ||
                // A rule limited to another program or to a service (verbose output) does not open the port for the Manager.
                new[] { "Program", "Service" }.Any(k => rule.ContainsKey(k) && !Is(rule, k, "Any") && !Is(rule, k, Environment.ProcessPath ?? "")))
                continue;
            // A matching block rule wins over any allow rule, as in the firewall itself.
            if (Is(rule, "Action", "Block"))
                return false;
            allowed |= Is(rule, "Action", "Allow");
        }

        if (any)
            return allowed;
        // netsh exits with 0 when a rule of that name exists and with 1 when none matches.
        var (ownCode, _) = RunNetsh($"advfirewall firewall show rule name=\"{DefaultRuleName(port)}\"");
        return ownCode < 0 ? null : ownCode == 0;
    }

    private static string DefaultRuleName(int port) => $"{ProductBranding.WindowsApplicationTitle} TCP {port}";

    /// <summary>Създава (или презаписва под същото име) входящо правило, разрешаващо TCP порта.</summary>
    public static (bool, string) TryAddInboundRuleElevated(int port, string? ruleName = null)
    {
        if (port is <= 0 or > 65535)
            return (false, $"Невалиден порт {port}.");
        var name = string.IsNullOrWhiteSpace(ruleName) ? DefaultRuleName(port) : ruleName.Trim();
        // The old rule of the same name is deleted first, in the same elevated call, so re-adding
        // never leaves duplicates and the user sees one UAC prompt.
        return RunElevated("cmd.exe",
            $"/c netsh advfirewall firewall delete rule name=\"{name}\" >nul 2>nul & " +
            $"netsh advfirewall firewall add rule name=\"{name}\" dir=in action=allow protocol=TCP localport={port}");
    }

    public static (bool, string) TryRemoveInboundRuleElevated(string ruleName)
    {
        if (string.IsNullOrWhiteSpace(ruleName))
            return (false, "Липсва име на правило.");
        return RunElevated("netsh", $"advfirewall firewall delete rule name=\"{ruleName.Trim()}\"");
    }

    private static (bool, string) RunElevated(string fileName, string arguments)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(fileName, arguments)
            {
                Verb = "runas",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
            if (p == null)
                return (false, "Командата на защитната стена не стартира.");
            if (!p.WaitForExit(NetshTimeoutMs))
                return (false, "Командата на защитната стена не приключи навреме.");
            return p.ExitCode == 0 ? (true, "") : (false, $"netsh завърши с код {p.ExitCode}.");
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return (false, "Потвърждението за администраторски права (UAC) беше отказано.");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>Изходен код и изход на netsh; код -1, когато netsh не стартира или не приключи навреме.</summary>
    private static (int, string) RunNetsh(string arguments)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("netsh", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            });
            if (p == null)
                return (-1, "");
            var output = p.StandardOutput.ReadToEndAsync();
            if (!p.WaitForExit(NetshTimeoutMs))
            {
                try { p.Kill(); } catch { }
                return (-1, "");
            }
            return (p.ExitCode, output.Result);
        }
        catch
        {
            return (-1, "");
        }
    }

    /// <summary>Блоковете „Rule Name: …“ от изхода на netsh като речници поле → стойност.</summary>
    private static List<Dictionary<string, string>> ParseRules(string output)
    {
        var rules = new List<Dictionary<string, string>>();
        Dictionary<string, string>? current = null;
        foreach (var raw in output.Split('\n'))
        {
            var colon = raw.IndexOf(':');
            if (colon <= 0)
                continue;
            var key = raw[..colon].Trim();
            var value = raw[(colon + 1)..].Trim();
            if (key.Equals("Rule Name", StringComparison.OrdinalIgnoreCase))
                rules.Add(current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
            else if (current != null)
                current[key] = value;
        }
        return rules;
    }

    private static bool Is(Dictionary<string, string> rule, string key, string value) =>
        string.Equals(rule.GetValueOrDefault(key), value, StringComparison.OrdinalIgnoreCase);

    /// <summary>LocalPort е „Any“ или списък от портове и диапазони, напр. „80,443,8000-8100“.</summary>
    private static bool PortMatches(string? localPort, int port)
    {
        if (string.IsNullOrWhiteSpace(localPort))
            return false;
        if (localPort.Equals("Any", StringComparison.OrdinalIgnoreCase))
            return true;
        foreach (var part in localPort.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var dash = part.IndexOf('-');
            if (dash < 0 ? int.TryParse(part, out var single) && single == port
                    : int.TryParse(part[..dash], out var from) && int.TryParse(part[(dash + 1)..], out var to) && port >= from && port <= to)
                return true;
        }
        return false;
    }
}
