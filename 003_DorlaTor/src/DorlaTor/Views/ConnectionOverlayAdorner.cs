using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace DorlaTor.Views
{
    /// <summary>
    /// A translucent cover over the locations list while a connection is in use: the list shows
    /// through but takes no clicks.
    /// </summary>
    public class ConnectionOverlayAdorner : Adorner
    {
        private static readonly Brush CoverBrush = new SolidColorBrush(Color.FromArgb(0x80, 0xFF, 0xFF, 0xFF));

        static ConnectionOverlayAdorner()
        {
            CoverBrush.Freeze();
        }

        public ConnectionOverlayAdorner(UIElement adornedElement) : base(adornedElement)
        {
            IsHitTestVisible = true;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawRectangle(CoverBrush, null, new Rect(AdornedElement.RenderSize));
        }
    }
}
