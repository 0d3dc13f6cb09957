/*
 * Orders two list box entries for sorting: lower Priority first, and entries with equal priorities
 * are ordered by their Text.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Resources;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SF3Patcher.Views
{
    public partial class MainPage : ContentPage
    {
        internal static int Compare<T> (T x, T y) where T : ListBoxModel
        {
            if (x.Priority == y.Priority) {
                return x.Text.CompareTo (y.Text);
            }
            // The sign of the difference decides the order; for example, priorities 1 and 3 give
            // -2, so x sorts before y.
            return x.Priority - y.Priority;
        }
    }
}
