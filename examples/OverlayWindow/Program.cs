/*
 * Shows a DisplayViewOverlayWindow for display output 0 over a new DisplayView, in the tile layout
 * given on the command line (e.g. "2x2", or "custom" with the custom layout string after it).
 * Escape closes it.
 * Usage: OverlayWindow [LAYOUT [CUSTOM_LAYOUT]]
 */
using System;
using System.Windows;
using System.Windows.Input;
using VelmeRio;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        Application application = new Application();
        DisplayViewOverlayWindow window = new DisplayViewOverlayWindow(0, new DisplayView());
        if (args.Length > 1)
            window.CustomTileLayout = args[1];
        window.TileLayout = args.Length > 0 ? args[0] : "2x2";
        window.KeyDown += (sender, e) => { if (e.Key == Key.Escape) window.ForceClose(); };
        application.Run(window);
    }
}
