/*
 * Shows the product version and a list of label/value details, with the logs and print-template
 * folders appended to the list. Buttons open either folder in Explorer, creating it first if
 * needed. Another button copies the whole list to the clipboard as text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;

namespace SmartManagement.Client.Wpf.Views
{
    public partial class AboutWindow : Window
    {
        private readonly string _logsFolder;
        private readonly string _templatesFolder;

        private readonly IReadOnlyList<(string Libellé, string Valeur)> _details;

        public AboutWindow(string version, IReadOnlyList<(string Libellé, string Valeur)> details,
            string logsFolder, string templatesFolder)
        {
            InitializeComponent();

            _logsFolder = logsFolder;
            _templatesFolder = templatesFolder;
            // The two folders are appended after the caller's details, so they appear last both on
            // screen and in the copied text.
            _details =
            [
                .. details,
                ("Journaux", logsFolder),
                ("Modèles d'impression", templatesFolder)
            ];

            ProductText.Text = "Smart-mill Flow " + version;
            // Each entry is projected to an anonymous object with Libellé and Valeur properties,
            // because the XAML binds by property name and tuple fields are not bindable
            // properties.
            Details.ItemsSource = _details.Select(d => new { d.Libellé, d.Valeur }).ToArray();
        }

        private void OpenLogs_Click(object sender, RoutedEventArgs e) => OpenFolder(_logsFolder);
        private void OpenTemplates_Click(object sender, RoutedEventArgs e) => OpenFolder(_templatesFolder);

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // This produces the product line, then one "label : value" line per detail. For
                // example: "Smart-mill Flow 1.2", a line break, then "Journaux : C:\logs".
                var texte = ProductText.Text + System.Environment.NewLine +
                    string.Join(System.Environment.NewLine,
                        _details.Select(d => $"{d.Libellé} : {d.Valeur}"));
                System.Windows.Clipboard.SetText(texte);
            }
            catch (ExternalException)
            {
                // Le presse-papiers est parfois mobilisé par un autre programme.
            }
        }

        /// <summary>Ouvre le dossier local du poste, créé au besoin : l'utilisateur
        /// peut y déposer un modèle ou aller relire un journal.</summary>
        private void OpenFolder(string folder)
        {
            try
            {
                // CreateDirectory does nothing if the folder already exists, so Explorer is never
                // asked to open a missing path.
                Directory.CreateDirectory(folder);
                // The path is quoted so that folders containing spaces reach Explorer as a single
                // argument.
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"")
                {
                    UseShellExecute = true,
                });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                           or System.ComponentModel.Win32Exception)
            {
                // Only I/O, access-rights and process-start failures are shown as a warning. Any
                // other exception propagates.
                MessageBox.Show(this, "Le dossier n'a pas pu être ouvert : " + ex.Message, Title,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
