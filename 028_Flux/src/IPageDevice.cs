/*
 * Declares a page output device that draws shapes, rectangles, figures and text, bracketed by
 * document, page and item start and end calls. Geometry goes through a pushed and popped matrix
 * stack. Most style settings are write-only properties, so a caller cannot read back the current
 * colour, width or font through this interface.
 */
using System;
using System.Collections.Generic;

namespace Flux;

public interface IPageDevice {
  event EventHandler PageChanged;
  void DrawShape(Pline pline);
  void DrawRectangle(Bound2 rect);
  void DrawShapes(IEnumerable<Pline> plines);

  void DrawFigure(Figure figure, Bound2 dest);
  void DrawText(string text, Bound2 rect);

  void EndDoc();
  void EndItem();
  void EndPage();
  void PushMatrix(Matrix2 mat);
  void PopMatrix();

  void StartDoc(string signature, string fontFamily, float fontSize);
  void StartItem(object item);

  void StartPage(float xPage, float yPage);

  bool CanRenderU3D { get; }
  double CurrentScale { get; }

  object CurrentItem { get; }
  Color32 FillColor { set; }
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
  int PageNo { get; set; }
  bool IsPaginatingDocument { get; }
  /// <summary>
  /// Lets a caller raise the PageChanged event declared above.
  /// </summary>
  void FirePageChanged();
} // IPageDevice
