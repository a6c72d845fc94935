/*
 * Holds one pin's display state for the connector editor as bindable properties; each setter goes
 * through SetProperty, which raises a change notice only when the value differs. ImagePositions is
 * a plain dictionary on a plain property, so adding, moving or removing a placement, or swapping
 * the whole dictionary, raises no notice.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using IxdeLor.Models;

namespace IxdeLor.Views;

/// <summary>
/// One pin as the connector editor shows it: its chart cell, its look and its placements on the
/// connector's images (normalised points keyed by view name).
/// </summary>
public sealed class PinDisplayItem : ObservableObject
{
    private string _number = "";
    private string _name = "";
    private string _pinType = "Signal";
    private Brush? _background;
    /// <summary>
    /// Both layout fields start at -1 before any value is set.
    /// </summary>
    private int _layoutRow = -1;
    private int _layoutColumn = -1;
    private double _widthScale = 1.0;
    private double _heightScale = 1.0;
    private bool _isSelected;
    private bool _isDragging;
    private string _placedIndicator = "○";

    /// <summary>
    /// A fresh Guid for each instance unless one is assigned; unlike the others, this property
    /// sends no change notice.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Number { get => _number; set => SetProperty(ref _number, value); }
    public string Name { get => _name; set => SetProperty(ref _name, value); }
    public string PinType { get => _pinType; set => SetProperty(ref _pinType, value); }
    public Brush? Background { get => _background; set => SetProperty(ref _background, value); }
    public int LayoutRow { get => _layoutRow; set => SetProperty(ref _layoutRow, value); }
    public int LayoutColumn { get => _layoutColumn; set => SetProperty(ref _layoutColumn, value); }
    public double WidthScale { get => _widthScale; set => SetProperty(ref _widthScale, value); }
    public double HeightScale { get => _heightScale; set => SetProperty(ref _heightScale, value); }
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    public bool IsDragging { get => _isDragging; set => SetProperty(ref _isDragging, value); }
    public string PlacedIndicator { get => _placedIndicator; set => SetProperty(ref _placedIndicator, value); }
    public Dictionary<string, Point2D> ImagePositions { get; set; } = new();
}
