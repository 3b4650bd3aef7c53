/*
 * Info element pairing a name and value with a WPF image and an optional background brush, both
 * stored at construction and exposed read-only as Image and BGColor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Dradetor;
using Dradetor.Base;

namespace Dradetor; 
public class GImageInfo : GInfo
{
    private System.Windows.Controls.Image mImage;
    private System.Windows.Media.Brush mBrush;
    public GImageInfo(System.Windows.Controls.Image img, string name, object value, System.Windows.Media.Brush brush) : base(name, value) {
        Value        = value;
        mImage       = img;
        mBrush       = brush;
    }
public System.Windows.Controls.Image Image => mImage;
public System.Windows.Media.Brush    BGColor {
        get => mBrush;
    }
}//GImageInfo
