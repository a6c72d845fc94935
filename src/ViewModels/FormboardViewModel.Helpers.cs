/*
 * Notifies a callback when unsaved changes appear and provides a helper that puts an item back
 * into a list.
 */
using System.Collections;
using System.CodeDom.Compiler;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.ViewModels;

public partial class FormboardViewModel : ObservableObject
{
    partial void OnHasUnsavedChangesChanged(bool value)
    {
        if (!value) return;
        OnModified?.Invoke();
    }

    internal static void ReinsertAt<T, TItem>(IList<TItem> list, int at, TItem item) where T : class
    {
        // Negative positions and items already in the list are ignored, so no duplicate is added.
        if (at < 0 || list.Contains(item)) return;
        // Positions past the end append: at 7 in a 3-item list inserts at 3.
        list.Insert(Math.Min(at, list.Count), item);
    }
}
