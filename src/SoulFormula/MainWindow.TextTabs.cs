/*
 * Drives the text tabs of the text window. TextTab_Changed shows the panel for the checked tab and
 * asks RefreshActiveTab to fill it if its content is stale. BuildText and RenderBlocks turn
 * description groups and interpretation blocks into a read-only, selectable FlowDocument with a
 * shared look from NewDocument. DescriptionText, Plain and Header give the same content as plain
 * text for copying and saving. The two radio-button getters report the chosen gender and person
 * type, falling back to Unknown.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using SoulFormula.Astro;
using SoulFormula.Core;
using SoulFormula.UI;

namespace SoulFormula
{
    public partial class MainWindow
    {
        // ===================================================================
        // Текстовые вкладки
        // ===================================================================

        private Gender SelectedGender
        {
            // The null checks let the getter run before the radio buttons exist; with none checked
            // the result is Unknown.
            get
            {
                if (GenderMale != null && GenderMale.IsChecked == true) return Gender.Male;
                if (GenderFemale != null && GenderFemale.IsChecked == true) return Gender.Female;
                return Gender.Unknown;
            }
        }

        private PersonType SelectedType
        {
            get
            {
                // Solar is tested before Lunar, so Solar wins if both were somehow checked;
                // nothing checked gives Unknown.
                if (TypeSolar != null && TypeSolar.IsChecked == true) return PersonType.Solar;
                if (TypeLunar != null && TypeLunar.IsChecked == true) return PersonType.Lunar;
                return PersonType.Unknown;
            }
        }

        private void TextTab_Changed(object sender, RoutedEventArgs e)
        {
            // Returns while the named panels are not yet created, since tab radio buttons can
            // raise this event during window construction.
            if (DescriptionScroll == null || SimilarPanel == null) return;
            bool interp = TabInterpretation.IsChecked == true;
            bool compat = TabCompat.IsChecked == true;
            DescriptionScroll.Visibility = TabDescription.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            InterpretationScroll.Visibility = interp ? Visibility.Visible : Visibility.Collapsed;
            TimeScroll.Visibility = TabTime.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            CompatPanel.Visibility = compat ? Visibility.Visible : Visibility.Collapsed;
            TransitPanel.Visibility = TabTransit.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            SuccessPanel.Visibility = TabSuccess.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            SimilarPanel.Visibility = TabSimilar.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            // The person-type panel is shown for interpretation and compatibility, but its type
            // chips only for interpretation.
            TypePanel.Visibility = interp || compat ? Visibility.Visible : Visibility.Collapsed;
            TypeChips.Visibility = interp ? Visibility.Visible : Visibility.Collapsed;
            // false avoids recomputing a tab that was already built for the current version.
            RefreshActiveTab(false);
        }

        private void Type_Changed(object sender, RoutedEventArgs e)
        {
            // suppress skips programmatic type changes, such as filling the form from a record,
            // which then apply the moment once themselves.
            if (suppress || !IsLoaded || current == null) return;
            // The type feeds only Interpretation.Build, so details are recomputed at once instead
            // of through the timer, with a new version so older results are dropped.
            version++;
            ComputeDetails();
        }

        private void Expand_Click(object sender, RoutedEventArgs e)
        {
            // Toggles between charts plus a 250-pixel text row and a text row that takes the full
            // height; the constructor collapses this button while the text card lives in the text
            // window.
            expanded = !expanded;
            ChartsRow.Height = expanded ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
            TextRow.Height = expanded ? new GridLength(1, GridUnitType.Star) : new GridLength(250);
            ExpandButton.Content = expanded ? "⤡" : "⤢";
            ExpandButton.ToolTip = expanded ? "Вернуть формулу и космограмму" : "Развернуть текст на всю высоту";
        }

        private static TextBlock Hint(string text)
        {
            return new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                Foreground = B("DimBrush"),
                FontSize = 13.5,
                Margin = new Thickness(0, 4, 0, 4),
            };
        }

        /// <summary>
        /// Groups that are subtitles with no lines are skipped; the first title gets no top margin.
        /// </summary>
        private void BuildText(List<DescriptionGroup> groups)
        {
            TextHost.Children.Clear();
            var doc = NewDocument();
            foreach (var g in groups)
            {
                if (g.Lines.Count == 0 && g.IsSubtitle) continue;
                doc.Blocks.Add(new Paragraph(new Run(g.Title))
                {
                    FontSize = g.IsSubtitle ? 13.5 : 15,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = g.IsSubtitle ? B("GoldBrush") : B("AccentBrush"),
                    Margin = new Thickness(0, doc.Blocks.Count == 0 ? 0 : 10, 0, 4),
                });
                foreach (var l in g.Lines)
                {
                    var p = new Paragraph { Margin = new Thickness(0, 2, 0, 2), FontSize = 13.5 };
                    // Each line is one paragraph: the body name in bold, coloured by its
                    // retrograde flag, followed by the plain text.
                    p.Inlines.Add(new Run(l.Name) { FontWeight = FontWeights.SemiBold, Foreground = l.Retrograde ? B("RetroBrush") : B("DirectBrush") });
                    p.Inlines.Add(new Run(l.Text) { Foreground = B("TextBrush") });
                    doc.Blocks.Add(p);
                }
            }
            TextHost.Children.Add(SelectableText(doc));
        }

        /// <summary>
        /// The font list falls back to Segoe UI Symbol for glyphs that Segoe UI lacks.
        /// </summary>
        private static FlowDocument NewDocument()
        {
            return new FlowDocument
            {
                PagePadding = new Thickness(0),
                FontFamily = new FontFamily("Segoe UI, Segoe UI Symbol"),
                FontSize = 14,
                Foreground = B("TextBrush"),
                TextAlignment = TextAlignment.Left,
            };
        }

        // Текст можно выделять и копировать, а колесо мыши прокручивает вкладку.
        private static RichTextBox SelectableText(FlowDocument doc)
        {
            // Scroll bars are disabled so the box grows to its content height and the scroll
            // viewer around the tab does the scrolling.
            var box = new RichTextBox
            {
                Document = doc,
                IsReadOnly = true,
                IsReadOnlyCaretVisible = false,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                Foreground = B("TextBrush"),
                SelectionBrush = Palette.Brush(Palette.Accent, 112),
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Cursor = Cursors.IBeam,
            };
            var menu = new ContextMenu();
            menu.Items.Add(new MenuItem { Header = "Копировать", Command = ApplicationCommands.Copy });
            menu.Items.Add(new MenuItem { Header = "Выделить всё", Command = ApplicationCommands.SelectAll });
            box.ContextMenu = menu;
            // The read-only box would otherwise take wheel events; marking them handled and
            // re-raising MouseWheel on the visual parent lets the enclosing tab scroll.
            box.PreviewMouseWheel += (s, e) =>
            {
                e.Handled = true;
                var parent = VisualTreeHelper.GetParent((DependencyObject)s) as UIElement;
                if (parent != null)
                    parent.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = UIElement.MouseWheelEvent, Source = s });
            };
            return box;
        }

        private void BuildInterpretation(List<InterpretationBlock> blocks)
        {
            RenderBlocks(InterpretationHost, blocks, null);
        }

        /// <summary>
        /// Level 1 blocks are section headings, level 2 are subheadings, any other level is body
        /// text. A null list clears the host and leaves it empty; the optional footer goes last in
        /// small dim text.
        /// </summary>
        private static void RenderBlocks(StackPanel host, List<InterpretationBlock> blocks, string footer)
        {
            host.Children.Clear();
            if (blocks == null) return;
            var doc = NewDocument();
            foreach (var block in blocks)
            {
                if (block.Level == 1)
                {
                    doc.Blocks.Add(new Paragraph(new Run(block.Text))
                    {
                        FontSize = 16.5,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = B("AccentBrush"),
                        Margin = new Thickness(0, doc.Blocks.Count == 0 ? 0 : 18, 0, 6),
                    });
                }
                else if (block.Level == 2)
                {
                    Brush color = B("GoldBrush");
                    // A subheading tied to a body is coloured by its retrograde flag; otherwise it
                    // stays gold.
                    if (block.Body != null) color = block.Retrograde ? B("RetroBrush") : B("DirectBrush");
                    doc.Blocks.Add(new Paragraph(new Run(block.Text))
                    {
                        FontSize = 14.5,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = color,
                        Margin = new Thickness(0, 10, 0, 4),
                    });
                }
                else
                {
                    doc.Blocks.Add(new Paragraph(new Run(block.Text))
                    {
                        FontSize = 14,
                        LineHeight = 21,
                        Foreground = B("TextBrush"),
                        Margin = new Thickness(0, 2, 0, 6),
                    });
                }
            }
            if (footer != null)
            {
                doc.Blocks.Add(new Paragraph(new Run(footer))
                {
                    FontSize = 12,
                    Foreground = B("DimBrush"),
                    Margin = new Thickness(0, 18, 0, 4),
                });
            }
            host.Children.Add(SelectableText(doc));
        }

        private static string Plain(List<InterpretationBlock> blocks)
        {
            // A null list gives an empty string, which TabText and the save buttons treat as
            // nothing to export.
            return blocks != null ? Interpretation.ToPlainText(blocks) : "";
        }

        /// <summary>
        /// Mirrors BuildText's skipping rule, so the saved description has the same groups as the
        /// screen; it returns empty until the first details pass has run.
        /// </summary>
        private string DescriptionText()
        {
            var s = new System.Text.StringBuilder();
            if (lastDescription == null) return "";
            foreach (var g in lastDescription)
            {
                if (g.Lines.Count == 0 && g.IsSubtitle) continue;
                s.AppendLine(g.Title);
                foreach (var l in g.Lines) s.AppendLine(l.Name + l.Text);
                s.AppendLine();
            }
            return s.ToString();
        }

        /// <summary>
        /// Uses MomentTitle as Recompute last set it, so the header matches the moment on screen.
        /// </summary>
        private string Header()
        {
            string name = NameBox.Text.Trim();
            return "ФОРМУЛА ДУШИ — " + (name.Length > 0 ? name + ", " : "") + MomentTitle.Text;
        }
    }
}
