/*
 * Keeps a text box's caret in place when Text is replaced by a DifferedPropertyUpdateState update.
 * OnPropertyChanged lets the base apply the new text, then corrects a caret that the replacement
 * moved to the start.
 */
using Scene.Mvvm;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Scene.Controls
{
     // NOTE: to fix the cursor position after the text is refreshed
     // during the differed update
     public class RxTextBox : TextBox
     {
          protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
          {
               // Only a Text change to DifferedPropertyUpdateState.UpdatingValue while
               // IsUpdating(false) holds is handled here; every other change goes straight to the
               // base.
               if (e.Property == TextProperty &&
                    DifferedPropertyUpdateState.IsUpdating(false) &&
                    Equals(e.NewValue, DifferedPropertyUpdateState.UpdatingValue))
               {
                    var oldText = e.OldValue as string;
                    var oldLength = oldText != null ? oldText.Length : 0;
                    var selectionStart = SelectionStart;
                    var selectionLength = SelectionLength;
                    // Only a collapsed caret past the start is restored; a selection, or a caret
                    // already at 0, is left to the base.
                    if (selectionStart > 0 && selectionLength == 0)
                    {
                         // The caret position and old length are read before this call because
                         // applying the new text can reset SelectionStart to 0.
                         base.OnPropertyChanged(e);
                         var newText = Text;
                         var newLength = newText != null ? newText.Length : 0;
                         if (SelectionStart == 0 && newLength > 0)
                         {
                              // If the text kept or grew its length, the old caret comes back, for
                              // example caret 3 stays 3.
                              if (oldLength <= newLength)
                              {
                                   SelectionLength = 0;
                                   SelectionStart = selectionStart;
                              }
                              else
                              {
                                   var stay = false;
                                   if (oldLength > 0 && selectionStart < oldLength)
                                   {
                                        var s = oldText.Substring(selectionStart);
                                        // When the new text equals the old text after the caret,
                                        // as with old "hello", caret 2 and new "llo", the caret
                                        // stays at 0.
                                        if (s.Length > 0 && newText.Equals(s, StringComparison.Ordinal))
                                        /* NOTE: Case-sensitive comparison is always used for our (sub)situation */
                                        {
                                             stay = true;
                                        }
                                   }
                                   if (!stay)
                                   {
                                        SelectionLength = 0;
                                        // Otherwise the old position is clamped to the new length,
                                        // for example old "hello", caret 4 and new "hi" give 2.
                                        SelectionStart = Math.Min(selectionStart, newLength);
                                   }
                              }
                         }
                         return;
                    }
               }
               base.OnPropertyChanged(e);
          }
     }
}
