/*
 * Declares a drawing target for paged output, along with its text alignment options. Callers set
 * style properties, then draw shapes, rectangles, figures and text into Bound2 areas, nesting
 * transforms with PushMatrix and PopMatrix. StartDoc, StartPage and StartItem pair with EndDoc,
 * EndPage and EndItem, and GetBytes returns the output as bytes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Dradetor
{
    /// <summary>
    /// Numbering starts at 1, so the members span 1 to 13 and an unset ETextAlign (0) matches none
    /// of them.
    /// </summary>
    public enum ETextAlign
    {
        TopLeft = 1, TopCenter, TopRight,
        MidLeft, MidCenter, MidRight,
        BotLeft, BotCenter, BotRight,
        BaseLeft, BaseCenter, BaseRight,
        MidWrap,
    }

    public interface IPageDevice
    {
        //properties
        Color32 FillColor { set; }
        /// <summary>
        /// Most style properties are set-only, so a caller that needs the current value must keep
        /// its own copy.
        /// </summary>
        Color32 StrokeColor { set; }
        Color32 TextColor { set; }
        float StrokeWidth { set; }
        string FillTexture { set; }
        string FontFamily { set; }
        float FontSize { set; }
        ETextAlign Alignment { set; }
        bool Bold { set; }
        bool Italic { set; }
        int ZLevel { set; }
        ELType LineType { set; }
        ELCap LineCap { set; }
        ELJoin LineJoin { set; }
        EImgInterp ImgInterp { set; }
        Bound2 UsableRect { get; set; }
        Int32 PageNo { get; set; }
        bool IsPaginatingDocument { get; }

        //methods
        bool CanRenderU3D { get; }
        void DrawShape(Geometry shape, string title = null);
        void DrawRectangle(Bound2 rect);
        void DrawShapes(IEnumerable<Geometry> shapes, string title = null);
        void DrawFigure(Dradetor.Figure figure, Bound2 dest);

        void DrawText(string text, Bound2 rect);

        void EndDoc();
        void EndItem();
        void EndPage();
        byte[] GetBytes(bool enddoc = true);
        double CurrentScale { get; }
        object CurrentItem { get; }

        void PushMatrix(Matrix mat);
        void PopMatrix();
        void StartDoc(string signature, string fontFamily, float fontSize);
        void StartItem(object item);
        void StartPage(float xPage, float yPage);

        event EventHandler PageChanged;
        void FirePageChanged();
    }
}
