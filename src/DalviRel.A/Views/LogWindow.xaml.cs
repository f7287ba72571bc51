using System;
using System.Collections.ObjectModel;
using System.Windows;

namespace DalviRel.A.Views
{
    public partial class LogWindow : Window, ILogWindow
    {
        private const int MaxLines = 1000;

        /// <summary>The last lines the program logged, newest last.</summary>
        public static ObservableCollection<string> Lines { get; } = new ObservableCollection<string>();

        public LogWindow()
        {
            InitializeComponent();
        }

        /// <summary>Called by NLog's MethodCall target (NLog.config) for each line logged, on any thread.</summary>
        public static void Append(string line)
        {
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                Lines.Add(line);
                if (Lines.Count > MaxLines)
                    Lines.RemoveAt(0);
            }));
        }
    }
}
