/*
 * Holds one node of a checkbox tree. Name, IsChecked and IsEnabled raise PropertyChanged so that
 * bound views update. The key, group flag and child list are plain data, so changes to them notify
 * nothing.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace MobileDeviceManager;

/// <summary>Възел с отметка в дърветата на настройките (обекти, групи партньори).</summary>
public sealed class CheckableTreeNode : INotifyPropertyChanged
{
    private string _name = "";
    private bool _isChecked;
    private bool _isEnabled = true;

    public int IntKey { get; set; }
    public string? Key { get; set; }
    public bool IsGroup { get; set; }
    public List<CheckableTreeNode> Children { get; } = new();

    public string Name
    {
        get => _name;
        // A null name is stored as an empty string, so Name never returns null.
        set { _name = value ?? ""; OnChanged(nameof(Name)); }
    }

    public bool IsChecked
    {
        get => _isChecked;
        // Setting IsChecked to the value it already has returns early and raises no event. Name
        // and IsEnabled raise the event on every set, even when the value is unchanged.
        set { if (_isChecked == value) return; _isChecked = value; OnChanged(nameof(IsChecked)); }
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set { _isEnabled = value; OnChanged(nameof(IsEnabled)); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
