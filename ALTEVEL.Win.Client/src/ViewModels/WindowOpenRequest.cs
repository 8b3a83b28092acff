/*
 * Carries what is needed to open a window: a title, an optional icon, content, a size that
 * defaults to 800 by 800, and a resize mode. HasIconUri is true only for a non-empty icon URI.
 */
using System.Windows;

namespace ALTEVEL.Win.Client.ViewModels
{
    public class WindowOpenRequest
    {
        public string Title { get; set; } = default!;

        public string? IconUri { get; set; }

        public bool HasIconUri => EmptyIconUri is false;

        public bool EmptyIconUri => string.IsNullOrEmpty(IconUri);

        public object Content { get; set; } = default!;

        public int Width { get; set; } = 800;

        public int Height { get; set; } = 800;

        public ResizeMode ResizeMode { get; set; }
    }
}
