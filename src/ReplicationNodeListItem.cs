/*
 * List row that wraps a ReplicationSqlNode and rebuilds its label on every read. Because the node
 * itself is not observed, callers must call NotifyLabel after changing it so the bound list
 * redraws.
 */
using System.ComponentModel;
using MobileDeviceManager.Models;

namespace MobileDeviceManager;

/// <summary>Ред в списъка с бази/схеми на репликацията.</summary>
public sealed class ReplicationNodeListItem : INotifyPropertyChanged
{
    public ReplicationNodeListItem(ReplicationSqlNode node) => Node = node;

    public ReplicationSqlNode Node { get; }

    public string Label
    {
        get
        {
            var name = string.IsNullOrWhiteSpace(Node.DisplayName) ? Node.Id : Node.DisplayName.Trim();
            // A primary node shows "#1" whether or not it is verified. Other nodes show a check
            // mark when verified and a question mark otherwise.
            var mark = Node.IsPrimary ? "#1 " : Node.ReplicationVerified ? "✓ " : "? ";
            return $"{mark}{name} — {Node.SqlServer} / {Node.SqlDatabase}";
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void NotifyLabel() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Label)));
}
