/*
 * Pads a view so its content clears the system bars, the display cutout and the on-screen
 * keyboard, but only from API 35 on.
 */
using System;
using Android.Graphics;
using Android.Views;

namespace BraveVio.AndroidClient;

/// <summary>Keeps the shared surfaces above system navigation and keyboards.</summary>
internal sealed class SafeAreaInsets : Java.Lang.Object, View.IOnApplyWindowInsetsListener
{
    /// <inheritdoc />
    public WindowInsets OnApplyWindowInsets(View? view, WindowInsets? insets)
    {
        if (insets is null) throw new ArgumentNullException(nameof(insets));
        if (OperatingSystem.IsAndroidVersionAtLeast(35))
        {
            var systemBars = insets.GetInsets(WindowInsets.Type.SystemBars() | WindowInsets.Type.DisplayCutout());
            var keyboard = insets.GetInsets(WindowInsets.Type.Ime());
            // The bottom takes the larger inset: with a 48 px navigation bar and a 700 px
            // keyboard, the padding is 700.
            view?.SetPadding(systemBars.Left, systemBars.Top, systemBars.Right, Math.Max(systemBars.Bottom, keyboard.Bottom));
        }
        // Insets are returned unconsumed, so they still reach child views, and below API 35 no
        // padding is set.
        return insets;
    }
}
