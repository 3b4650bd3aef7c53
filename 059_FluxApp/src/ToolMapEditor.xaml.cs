/*
 * Dialog for editing a string-to-string map as Key=Value lines in a text box. The constructor
 * writes the given dictionary into the text. OK parses every line into a temporary map, and only
 * when every line parses does it replace the contents of the caller's dictionary in place. The
 * caller therefore sees the edits through its own reference. Reset reloads the text from the
 * second dictionary without changing either map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Flux;

namespace Flux.App {
  /// <summary>
  /// Interaction logic for ToolMapEditor.xaml
  /// </summary>
  public partial class ToolMapEditor: Window {
    private Dictionary<string, string> mDict;
    private Dictionary<string, string> mReset;

    public ToolMapEditor(string caption, Dictionary<string, string> contents, Dictionary<string, string> reset) {
      InitializeComponent();
      ALib.InitWindow(this, FXWindow.EFlag.NONE);
      ALib.TranslateCtrls(this, "cOK|129|cCancel|75|cReset|985|cEntries|7512");
      cCaption.Text = caption;
      cText.Text = string.Join("\n", contents.Select(a=>a.Key+"="+a.Value));
      mDict = contents;
      mReset = reset;
      ShowError();
    }

    private void ShowError(string text=null) {
      if(text.IsBlank()){ cError.Hide(); return; }
      cError.Text = text;
      cError.Show();
    }

    private void OnOK(object sender, RoutedEventArgs e) {
      int lineCount = cText.LineCount;
      var tmp= new Dictionary<string, string>();
      string? AddLine(string s) {
        if(s.IsBlank()) return null;
        // Counting '=' first rejects lines such as a=b=c, so the Split length check below repeats
        // the same rule.
        if(s.Count('=') != 1) return "Each line should be Key=Value";
        var toks= s.Split('=');
        if(toks.Length != 2) return "Each line should be Key=Value";
        string key= toks[0].Trim(); if(key.Length == 0) return "Invalid key";
        string val = toks[1].Trim(); if(val.Length == 0) return "Invalid value";
        // If a key appears twice, the later line's value wins.
        tmp[key]= val;
        return null;
      }
      for(int i=0; i<lineCount; i++){
        var s= cText.GetLineText(i);
        string? err= AddLine(s);
        if(err != null) {
          ShowError(err);
          // Processing stops at the first bad line and moves the caret to its start, leaving mDict
          // untouched.
          cText.CaretIndex= cText.GetCharacterIndexFromLineIndex(i);
          return;
        }
      }
      // The dictionary is cleared and refilled rather than reassigned so that the caller's own
      // object receives the result.
      mDict.Clear();
      foreach(var x in tmp){ mDict[x.Key] = x.Value; }
      DialogResult = true;
      Close();
    }
    private void OnCancel(object sender, RoutedEventArgs e) {
      DialogResult= false;
      Close();
    }
    private void OnReset(object sender, RoutedEventArgs e) {
      cText.Text = string.Join("\n", mReset.Select(a=>a.Key+"="+a.Value));
    }
    private void OnTextChanged(object sender, TextChangedEventArgs e) {
      cOK.IsEnabled = true;
    }
  }
}
