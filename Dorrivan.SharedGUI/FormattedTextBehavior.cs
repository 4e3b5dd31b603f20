/*
 * Adds an attached property that renders a string containing Bold markers as TextBlock inlines.
 * Every change of the property rebuilds the inline list from scratch.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Text.RegularExpressions;

namespace Dorrivan.SharedGUI
{
    public static class FormattedTextBehavior
    {
        public static readonly DependencyProperty FormattedTextProperty = DependencyProperty.RegisterAttached("FormattedText", typeof(string), typeof(FormattedTextBehavior),
           new UIPropertyMetadata(string.Empty, FormattedTextChanged));

        public static string GetFormattedText(DependencyObject obj)
        {
            return (string)obj.GetValue(FormattedTextProperty);
        }

        public static void SetFormattedText(DependencyObject obj, string value)
        {
            obj.SetValue(FormattedTextProperty, value);
        }

        private static void FormattedTextChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            // The behaviour works only on a TextBlock, because the code goes straight to its
            // Inlines.
            var textBlock = sender as TextBlock;
            textBlock.Inlines.Clear();

            var newText = e.NewValue as string;

            try
            {
                // The lazy match handles each pair on its own, and nested markers are not
                // supported. For example, a <Bold>b</Bold> c becomes the run "a ", bold "b" and
                // the run " c".
                var boldMatches = Regex.Matches(newText, @"<Bold>(.*?)</Bold>");
                int previousPos = 0;
                string preText = null;
                foreach (Match match in boldMatches)
                {
                    preText = newText.Substring(previousPos, match.Index - previousPos);
                    textBlock.Inlines.Add(new Run(preText));
                    textBlock.Inlines.Add(new Bold(new Run(match.Groups[1].ToString())));
                    // Moves past the closing tag, so the text between matches is emitted once.
                    previousPos = match.Index + match.Groups[0].Length;
                }
                preText = newText.Substring(previousPos);
                textBlock.Inlines.Add(new Run(preText));
            }
            catch (Exception)
            {
                // On failure, for example null text, the whole value is shown as one plain run.
                textBlock.Inlines.Clear();
                textBlock.Inlines.Add(new Run(newText));
            }
        }
    }
}
