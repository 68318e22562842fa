using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;

namespace BrideNex.Ui
{
    /// <summary>
    /// Межбуквенный интервал для TextBlock: свойства CharacterSpacing у него нет.
    ///
    /// Так буквы становятся отдельными участками текста, а между соседними буквами
    /// встаёт пустой элемент шириной FontSize × Em.
    /// </summary>
    public static class Tracking
    {
        /// <summary>
        /// Attached property for the letter gap, in ems; 0 or below leaves the TextBlock as it is.
        /// </summary>
        public static void SetEm(DependencyObject d, double value) => d.SetValue(EmProperty, value);
        public static double GetEm(DependencyObject d) => (double)d.GetValue(EmProperty);

        public static readonly DependencyProperty EmProperty =
            DependencyProperty.RegisterAttached("Em", typeof(double), typeof(Tracking),
                new PropertyMetadata(0d, OnEmChanged));

        private static readonly DependencyProperty SourceTextProperty =
            DependencyProperty.RegisterAttached("SourceText", typeof(string), typeof(Tracking));

        private static readonly DependencyProperty BusyProperty =
            DependencyProperty.RegisterAttached("Busy", typeof(bool), typeof(Tracking));

        /// <summary>
        /// The handler is always removed before it is added, so setting Em repeatedly never stacks
        /// handlers on one TextBlock.
        /// </summary>
        private static void OnEmChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not TextBlock tb) return;

            var descriptor = DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));
            descriptor.RemoveValueChanged(tb, OnTextChanged);
            tb.Loaded -= OnLoaded;
            tb.Unloaded -= OnUnloaded;

            if (GetEm(tb) > 0)
            {
                descriptor.AddValueChanged(tb, OnTextChanged);
                // The descriptor holds the TextBlock strongly, so it lets go while the TextBlock is
                // unloaded and takes it back when it is loaded again.
                tb.Loaded += OnLoaded;
                tb.Unloaded += OnUnloaded;
                // The plain text is kept apart, because after Apply the Text property holds the
                // split letters, not the source string; Text is read only while no gap was applied yet.
                if ((double)e.OldValue <= 0) tb.SetValue(SourceTextProperty, tb.Text);
                Apply(tb);
            }
        }

        private static void OnLoaded(object sender, RoutedEventArgs e)
        {
            var descriptor = DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));
            descriptor.RemoveValueChanged(sender, OnTextChanged);
            descriptor.AddValueChanged(sender, OnTextChanged);
        }

        private static void OnUnloaded(object sender, RoutedEventArgs e) =>
            DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock))
                .RemoveValueChanged(sender, OnTextChanged);

        /// <summary>
        /// Fires on every Text change from outside; the new text becomes the source and is split
        /// again.
        /// </summary>
        private static void OnTextChanged(object sender, EventArgs e)
        {
            if (sender is not TextBlock tb) return;
            // While Apply rebuilds the inlines, Text changes under it; this flag stops that change
            // from being taken as new source text.
            if ((bool)tb.GetValue(BusyProperty)) return;

            tb.SetValue(SourceTextProperty, tb.Text);
            Apply(tb);
        }

        private static void Apply(TextBlock tb)
        {
            // Reads the kept source, not tb.Text, which after a previous Apply is already split
            // into runs.
            var text = (string)tb.GetValue(SourceTextProperty);
            double em = GetEm(tb);
            if (string.IsNullOrEmpty(text) || em <= 0) return;

            // Перестройка меняет Text и сработает OnTextChanged — без флага
            // он бы перечитал уже разорванный текст.
            tb.SetValue(BusyProperty, true);
            try
            {
                // Example: FontSize 20 and Em 0.1 give a 2-unit gap between letters.
                double pad = tb.FontSize * em;

                // Вместо самой строки сообщаем экранному читателю и автоматике
                // нормальный текст: иначе каждую букву озвучивали бы отдельно.
                AutomationProperties.SetName(tb, text);

                tb.Inlines.Clear();
                for (int i = 0;i < text.Length;i++)
                {
                    tb.Inlines.Add(new Run(text[i].ToString()));
                    // No gap after the last letter, so the text's right edge and centring are
                    // unchanged.
                    if (i < text.Length - 1)
                    {
                        tb.Inlines.Add(new InlineUIContainer(new FrameworkElement { Width = pad })
                        { BaselineAlignment = BaselineAlignment.Baseline });
                    }
                }
            }
            finally
            {
                tb.SetValue(BusyProperty, false);
            }
        }
    }
}
