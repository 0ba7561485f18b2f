using System;

namespace Bririto.Addin.Services
{
    /// <summary>
    /// Click-again-to-close behaviour for the chart label panel, as a state machine apart from
    /// PowerPoint.
    /// </summary>
    public sealed class ChartPanelToggle
    {
        private string _openKey;
        private string _dismissedKey;

        /// <summary>Identity of a label: chart name plus its feature.</summary>
        public static string Key(string chartName, string feature)
        {
            // A blank feature collapses to "", so every whitespace-only feature on a chart shares
            // one key; the "|" separates the chart name from the feature.
            return (chartName ?? string.Empty) + "|" + (string.IsNullOrWhiteSpace(feature) ? string.Empty : feature);
        }

        /// <summary>Label of the panel currently open, or null.</summary>
        public string OpenKey { get { return _openKey; } }

        /// <summary>Label whose panel was closed by a click on it, or null.</summary>
        public string DismissedKey { get { return _dismissedKey; } }

        /// <summary>True while clicks on this label are swallowed by
        /// <see cref="NoteLeftClick"/>.</summary>
        public bool IsDismissed(string chartName, string feature)
        {
            return _dismissedKey != null && string.Equals(_dismissedKey, Key(chartName, feature), StringComparison.Ordinal);
        }

        /// <returns>True to open a panel; false when the click is the toggle-closing one or a
        /// further click on the dismissed label.</returns>
        public bool NoteLeftClick(string chartName, string feature, bool panelIsOpen)
        {
            string key = Key(chartName, feature);

            // While a label is dismissed, every click on it is swallowed; a click on any other
            // label clears the dismissal.
            if (_dismissedKey != null && string.Equals(_dismissedKey, key, StringComparison.Ordinal))
            {
                // The open key is also dropped, so a later click elsewhere cannot match an open
                // panel that was already closed.
                _openKey = null;
                return false;
            }
            // Any click on a different label ends the dismissal before the open check, so the
            // dismissed label becomes clickable again after one click elsewhere.
            _dismissedKey = null;

            // Both conditions are needed: the caller's panel must really be open and must belong
            // to this label; otherwise a stale _openKey would close a panel on the first click.
            if (panelIsOpen && string.Equals(_openKey, key, StringComparison.Ordinal))
            {
                // Second click on the label while its panel is up: close it.
                _openKey = null;
                _dismissedKey = key;
                return false;
            }
            // Returning true does not record the label as open; the caller must call NoteOpened
            // once the panel shows, or the next click cannot toggle it closed.
            return true;
        }

        /// <summary>A left click somewhere that is not a label: forget everything.</summary>
        public void NoteLeftClickElsewhere()
        {
            _openKey = null;
            _dismissedKey = null;
        }

        public void NoteOpened(string chartName, string feature)
        {
            _openKey = Key(chartName, feature);
            // Opening a panel clears any dismissal, so the closing click's swallow state never
            // outlives a freshly opened panel.
            _dismissedKey = null;
        }

        public void Reset()
        {
            _openKey = null;
            _dismissedKey = null;
        }
    }
}
