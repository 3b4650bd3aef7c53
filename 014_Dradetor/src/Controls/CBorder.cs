/*
 * Wraps a Canvas around one Border, created and added the first time any property touches it, and
 * exposes that border's brush, thickness and child.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dradetor.Controls
{
    public class CBorder : Canvas
    {
        private Border mBorder;

        public CBorder()
        {
        }

        public Brush BorderBrush
        {
            get => Border.BorderBrush;
            set => Border.BorderBrush = value;
        }

        public Thickness BorderThickness
        {
            get => Border.BorderThickness;
            set => Border.BorderThickness = value;
        }

        public UIElement Child
        {
            get => Border.Child;
            set
            {
                Border.Child = value;
                // A Canvas does not size itself to its children, so after each new child it takes
                // the size returned by the border's Measure(false). By then mBorder is non-null
                // because the setter above went through Border.
                Measure();
            }
        }

        private Border Border
        {
            get
            {
                if (mBorder == null)
                    Children.Add(mBorder = new Border());
                return mBorder;
            }
        }

        private void Measure()
        {
            Size size = mBorder.Measure(false);
            Width = size.Width;
            Height = size.Height;
        }
    }
}
