/*
 * Declares two private data holders nested in View3DView: a record that pairs a header, details
 * text and an accent color, and a per-surface bundle of a 3D model with its default and hover
 * materials, two direction vectors and a display name.
 */
using CommunityToolkit.Mvvm.Input;
using HelixToolkit.Wpf;
using Microsoft.Win32;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using DaltaZo.Helpers;
using DaltaZo.Models;
using DaltaZo.Services.Rendering3D;
using DaltaZo.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace DaltaZo.Views
{
    public partial class View3DView : UserControl
    {
        private sealed record SourceStackVisualPreviewInfo(string Header, string Details, Color AccentColor);

        /// <summary>
        /// Every property is required and init-only, so each instance must set all six in its
        /// object initializer and cannot change them afterwards.
        /// </summary>
        private sealed class SurfaceInfo
        {
            public required GeometryModel3D Model { get; init; }
            public required Material DefaultMaterial { get; init; }
            public required Material HoverMaterial { get; init; }
            public required Vector3D OutwardNormal { get; init; }
            public required Vector3D PreferredUp { get; init; }
            public required string DisplayName { get; init; }
        }
    }
}
