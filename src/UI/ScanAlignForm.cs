/*
 * Collects a target and a source object from the active Rhino document by interactive picking,
 * then runs ScanAligner.AlignRigid on a thread-pool task with the chosen preset and seed. The
 * source object's geometry is then replaced by a transformed duplicate inside an undo record. The
 * applied matrix and the source id are kept so Restore can apply the inverse matrix to the same
 * object. Progress callbacks from the worker are posted back to the UI thread through AsyncInvoke.
 * A language switch rebuilds every text and re-renders the status from the last result, the
 * running state or the last error, so those fields must be kept current by every action that
 * changes the status.
 */
using System;
using System.ComponentModel;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.UI;
using ScanAlignRhino.Algorithm;

namespace ScanAlignRhino.UI
{
    // Non-modal dark-themed window: pick target and source, choose a preset,
    // align, and optionally restore. Texts are switchable between Italian and English.
    public sealed class ScanAlignForm : Form
    {
        /// <summary>
        /// Palette for every control. The status label's color is switched per outcome: Accent for
        /// success, WarnColor when a selection is missing, ErrorColor on failure.
        /// </summary>
        static readonly Color BgWindow = Color.FromArgb(30, 30, 30);
        static readonly Color BgField = Color.FromArgb(42, 42, 42);
        static readonly Color TextMain = Color.FromArgb(212, 212, 212);
        static readonly Color TextDim = Color.FromArgb(138, 138, 138);
        static readonly Color Accent = Color.FromArgb(46, 160, 67);
        static readonly Color WarnColor = Color.FromArgb(215, 138, 46);
        static readonly Color ErrorColor = Color.FromArgb(224, 90, 90);

        /// <summary>
        /// References captured by PickGeometry. Their geometry is read only when a run starts, not
        /// at pick time.
        /// </summary>
        ObjRef _targetRef;
        ObjRef _sourceRef;
        /// <summary>
        /// Id of the picked source object. After an alignment and on restore, the document object
        /// is looked up again by this id rather than through _sourceRef.
        /// </summary>
        Guid? _currentSourceId;
        /// <summary>
        /// Matrix applied by the last successful run. Null means Restore has nothing to invert. It
        /// is cleared by a new source pick and by a successful restore.
        /// </summary>
        Transform? _lastAppliedMatrix;
        /// <summary>
        /// When null, ApplyLanguage shows the localized "NoneSelected" text after the prefix.
        /// </summary>
        string _targetDescription;
        string _sourceDescription;
        /// <summary>
        /// Last successful result, kept so it can be re-rendered when the language changes. Null
        /// when nothing is aligned, and from the start of the next run.
        /// </summary>
        AlignmentResult _lastResult;
        /// <summary>
        /// Message of the last run or restore when it failed, re-rendered like _lastResult. Null
        /// otherwise.
        /// </summary>
        string _lastError;

        /// <summary>
        /// Matches the preset shown in bold by the UpdatePresetHighlight call at the end of the
        /// constructor.
        /// </summary>
        QualityPreset _selectedPreset = QualityPreset.Bilanciata;

        readonly Label _infoLabel;
        readonly Label _hintLabel;
        readonly Label _targetLabel;
        readonly Label _sourceLabel;
        readonly Button _pickTargetButton;
        readonly Button _pickSourceButton;
        readonly Button _presetVeloce;
        readonly Button _presetBilanciata;
        readonly Button _presetAccurata;
        readonly Button _langItaliano;
        readonly Button _langEnglish;
        readonly Label _seedLabel;
        readonly NumericStepper _seedStepper;
        readonly Expander _advanced;
        readonly Button _alignButton;
        readonly Button _restoreButton;
        readonly Label _statusLabel;
        readonly Label _deviationLabel;
        readonly TextArea _logArea;

        public ScanAlignForm()
        {
            Title = "ScanAlign";
            ClientSize = new Size(380, 560);
            Resizable = true;
            BackgroundColor = BgWindow;
            // Any exception from reading or assigning the owner is swallowed, so construction
            // still succeeds with an unowned window.
            try { Owner = RhinoEtoApp.MainWindow; } catch { }

            _langItaliano = FlatButton("IT");
            _langEnglish = FlatButton("EN");
            _langItaliano.Click += (s, e) => SetLanguage(UiLanguage.Italiano);
            _langEnglish.Click += (s, e) => SetLanguage(UiLanguage.English);

            _infoLabel = new Label { Wrap = WrapMode.Word, TextColor = TextDim };
            _hintLabel = new Label { Wrap = WrapMode.Word, TextColor = TextDim };
            _targetLabel = new Label { TextColor = TextMain };
            _sourceLabel = new Label { TextColor = TextMain };

            // Left empty here; ApplyLanguage fills every button text at the end of the
            // constructor.
            _pickTargetButton = FlatButton(string.Empty);
            _pickSourceButton = FlatButton(string.Empty);
            _pickTargetButton.Click += (s, e) => PickGeometry(true);
            _pickSourceButton.Click += (s, e) => PickGeometry(false);

            _presetVeloce = FlatButton(string.Empty);
            _presetBilanciata = FlatButton(string.Empty);
            _presetAccurata = FlatButton(string.Empty);
            _presetVeloce.Click += (s, e) => SetPreset(QualityPreset.Veloce);
            _presetBilanciata.Click += (s, e) => SetPreset(QualityPreset.Bilanciata);
            _presetAccurata.Click += (s, e) => SetPreset(QualityPreset.Accurata);

            _seedLabel = new Label { TextColor = TextMain };
            // The stepper holds a double, which RunAlignmentAsync casts to int. MaxValue 999999999
            // stays within int range and DecimalPlaces 0 keeps the value whole.
            _seedStepper = new NumericStepper
            {
                Value = 20260727,
                MinValue = 0,
                MaxValue = 999999999,
                DecimalPlaces = 0,
                Width = 130,
                BackgroundColor = BgField,
                TextColor = TextMain
            };

            _advanced = new Expander
            {
                Content = new TableLayout
                {
                    Padding = new Padding(6),
                    Spacing = new Size(6, 6),
                    Rows =
                    {
                        new TableRow(_seedLabel, new TableCell(_seedStepper, true))
                    }
                }
            };

            _alignButton = FlatButton(string.Empty);
            // Exceptions from the run are caught inside RunAlignmentAsync, so none escape this
            // async handler.
            _alignButton.Click += async (s, e) => await RunAlignmentAsync();

            _restoreButton = FlatButton(string.Empty);
            // Enabled only after a run has replaced the source geometry.
            _restoreButton.Enabled = false;
            _restoreButton.Click += (s, e) => RestoreLastAlignment();

            _statusLabel = new Label { TextColor = Accent };
            _deviationLabel = new Label { Text = string.Empty, TextColor = TextDim, Wrap = WrapMode.Word };
            _logArea = new TextArea
            {
                ReadOnly = true,
                Height = 140,
                Font = Fonts.Monospace(8f),
                BackgroundColor = BgField,
                TextColor = TextMain
            };

            var langRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                HorizontalContentAlignment = HorizontalAlignment.Right,
                Items = { _langItaliano, _langEnglish }
            };

            var presetRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Items = { _presetVeloce, _presetBilanciata, _presetAccurata }
            };

            // Only the log row has ScaleHeight, so resizing the window grows the log area while
            // the other rows keep their natural height.
            var layout = new TableLayout
            {
                Padding = new Padding(12),
                Spacing = new Size(6, 8),
                Rows =
                {
                    langRow,
                    _infoLabel,
                    _hintLabel,
                    _pickTargetButton,
                    _targetLabel,
                    _pickSourceButton,
                    _sourceLabel,
                    presetRow,
                    _advanced,
                    _alignButton,
                    _restoreButton,
                    _statusLabel,
                    _deviationLabel,
                    new TableRow(new TableCell(_logArea)) { ScaleHeight = true }
                }
            };

            Content = layout;
            // Must follow the creation of every control it writes to. The highlight calls then set
            // the bold fonts for the default preset and language.
            ApplyLanguage();
            UpdatePresetHighlight();
            UpdateLanguageHighlight();

            // Applied when the native window is shown, and again after every language change.
            Shown += (s, e) => ReapplyDarkTheme();
        }

        static Button FlatButton(string text)
        {
            return new Button
            {
                Text = text,
                BackgroundColor = BgField,
                TextColor = TextMain
            };
        }

        void SetLanguage(UiLanguage language)
        {
            Localization.Current = language;
            ApplyLanguage();
            UpdateLanguageHighlight();
            ReapplyDarkTheme();
        }

        void ReapplyDarkTheme()
        {
            // ControlObject is a WPF window only on the WPF backend. Elsewhere the cast throws, or,
            // where the WPF assemblies are missing, loading ApplyWpfTheme does, and the theme is
            // then skipped.
            try { ApplyWpfTheme(); } catch { }
        }

        // Kept out of line so that a missing WPF fails when this method is compiled, inside the
        // caller's try, not in the caller itself.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void ApplyWpfTheme() => DarkTheme.ApplyTo((System.Windows.Window)ControlObject);

        void UpdateLanguageHighlight()
        {
            // The active language is shown in bold; both buttons are reset each time so only one
            // stays bold.
            _langItaliano.Font = Localization.Current == UiLanguage.Italiano ? Fonts.Sans(9f, FontStyle.Bold) : Fonts.Sans(9f);
            _langEnglish.Font = Localization.Current == UiLanguage.English ? Fonts.Sans(9f, FontStyle.Bold) : Fonts.Sans(9f);
        }

        void ApplyLanguage()
        {
            Title = Localization.T("Title");
            _infoLabel.Text = Localization.T("InfoLabel");
            _hintLabel.Text = Localization.T("HintLabel");
            _pickTargetButton.Text = Localization.T("PickTargetButton");
            _pickSourceButton.Text = Localization.T("PickSourceButton");
            // Descriptions are stored without the prefix, so the prefix can be re-translated on
            // its own.
            _targetLabel.Text = Localization.T("TargetPrefix") + (_targetDescription ?? Localization.T("NoneSelected"));
            _sourceLabel.Text = Localization.T("SourcePrefix") + (_sourceDescription ?? Localization.T("NoneSelected"));
            _presetVeloce.Text = Localization.T("PresetVeloce");
            _presetBilanciata.Text = Localization.T("PresetBilanciata");
            _presetAccurata.Text = Localization.T("PresetAccurata");
            _advanced.Header = Localization.T("AdvancedHeader");
            _seedLabel.Text = Localization.T("SeedLabel");
            _alignButton.Text = Localization.T("AlignButton");
            _restoreButton.Text = Localization.T("RestoreButton");

            // Re-formats the last result, the running state or the last error in the new language.
            // Without any of them the status falls back to the ready text.
            if (_lastResult != null)
            {
                _statusLabel.Text = string.Format(Localization.T("StatusDone"), _lastResult.Rms, _lastResult.Median, _lastResult.P95, _lastResult.ElapsedSeconds);
                _deviationLabel.Text = string.Format(Localization.T("DeviationTemplate"), _lastResult.DeviationPercentBefore, _lastResult.DeviationPercentAfter);
            }
            else if (!_alignButton.Enabled)
            {
                // The align button is disabled only while a run is in progress, so its state
                // serves as the running flag here.
                _statusLabel.Text = Localization.T("StatusRunning");
            }
            else if (_lastError != null)
            {
                _statusLabel.Text = string.Format(Localization.T("StatusError"), _lastError);
            }
            else
            {
                _statusLabel.Text = Localization.T("StatusReady");
            }
        }

        void SetPreset(QualityPreset preset)
        {
            _selectedPreset = preset;
            UpdatePresetHighlight();
        }

        void UpdatePresetHighlight()
        {
            _presetVeloce.Font = _selectedPreset == QualityPreset.Veloce ? Fonts.Sans(9f, FontStyle.Bold) : Fonts.Sans(9f);
            _presetBilanciata.Font = _selectedPreset == QualityPreset.Bilanciata ? Fonts.Sans(9f, FontStyle.Bold) : Fonts.Sans(9f);
            _presetAccurata.Font = _selectedPreset == QualityPreset.Accurata ? Fonts.Sans(9f, FontStyle.Bold) : Fonts.Sans(9f);
        }

        /// <summary>
        /// Uses Rhino's GetObject to prompt for one object. Only surfaces, breps, meshes and
        /// extrusions can be picked, and only whole objects. On cancel or failure it returns early,
        /// so the previous selection and state stay untouched.
        /// </summary>
        void PickGeometry(bool isTarget)
        {
            var go = new GetObject();
            go.SetCommandPrompt(isTarget ? Localization.T("PickTargetPrompt") : Localization.T("PickSourcePrompt"));
            go.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.Extrusion;
            go.SubObjectSelect = false;
            go.Get();
            if (go.CommandResult() != Rhino.Commands.Result.Success) return;
            // Only the first picked object is used.
            ObjRef picked = go.Object(0);
            if (isTarget)
            {
                _targetRef = picked;
                _targetDescription = Describe(picked);
                _targetLabel.Text = Localization.T("TargetPrefix") + _targetDescription;
            }
            else
            {
                _sourceRef = picked;
                // A new source makes the stored matrix meaningless, because it belonged to the
                // previous object. So Restore is disabled and the result is cleared, which also
                // stops a language switch from showing the old result.
                _currentSourceId = picked.ObjectId;
                _sourceDescription = Describe(picked);
                _sourceLabel.Text = Localization.T("SourcePrefix") + _sourceDescription;
                _restoreButton.Enabled = false;
                _lastAppliedMatrix = null;
                _lastResult = null;
                _deviationLabel.Text = string.Empty;
            }
        }

        /// <summary>
        /// Dispatches on the runtime geometry type to the matching Replace overload and returns its
        /// success flag. An extrusion is converted to a Brep first, so the object becomes a Brep.
        /// Extrusion derives from Surface, so its case must come before the Surface case. Any other
        /// type throws rather than returning false.
        /// </summary>
        static bool ReplaceGeometry(RhinoDoc doc, Guid id, GeometryBase geometry)
        {
            switch (geometry)
            {
                case Mesh mesh:
                    return doc.Objects.Replace(id, mesh);
                case Brep brep:
                    return doc.Objects.Replace(id, brep);
                case Extrusion extrusion:
                    return doc.Objects.Replace(id, extrusion.ToBrep());
                case Surface surface:
                    return doc.Objects.Replace(id, surface);
                case Curve curve:
                    return doc.Objects.Replace(id, curve);
                default:
                    throw new InvalidOperationException("Unsupported geometry type for replace: " + geometry.GetType().Name);
            }
        }

        /// <summary>
        /// Builds a short label from the geometry type name and the first 8 characters of the
        /// object id, e.g. "Mesh (1a2b3c4d)"; null geometry gives "?".
        /// </summary>
        static string Describe(ObjRef objRef)
        {
            var g = objRef.Geometry();
            string kind = g?.GetType().Name ?? "?";
            return kind + " (" + objRef.ObjectId.ToString().Substring(0, 8) + ")";
        }

        async System.Threading.Tasks.Task RunAlignmentAsync()
        {
            // _currentSourceId is set together with _sourceRef, so this mainly guards against a
            // missing pick.
            if (_targetRef == null || _sourceRef == null || !_currentSourceId.HasValue)
            {
                _statusLabel.Text = Localization.T("StatusSelectFirst");
                _statusLabel.TextColor = WarnColor;
                return;
            }

            // Disabling picking stops the references from changing mid-run. The disabled align
            // button also tells ApplyLanguage that a run is in progress.
            _alignButton.Enabled = false;
            _pickTargetButton.Enabled = false;
            _pickSourceButton.Enabled = false;
            _restoreButton.Enabled = false;
            _statusLabel.Text = Localization.T("StatusRunning");
            _statusLabel.TextColor = TextMain;
            _deviationLabel.Text = string.Empty;
            // Cleared so a language switch during the run shows the running text, not a stale
            // result or error.
            _lastResult = null;
            _lastError = null;
            _logArea.Text = string.Empty;

            var settings = AlignmentSettings.ForPreset(_selectedPreset);
            // The seed from the advanced section overrides the preset's seed.
            settings.RandomSeed = (int)_seedStepper.Value;

            // Geometry is read on the UI thread before the worker starts; the worker only receives
            // these objects.
            GeometryBase targetGeometry = _targetRef.Geometry();
            GeometryBase sourceGeometry = _sourceRef.Geometry();
            // Captured so the object replaced after the run is the one picked at start, even if
            // the stored id changes meanwhile.
            Guid sourceIdBefore = _currentSourceId.Value;

            try
            {
                // The aligner runs on the thread pool. Each progress report is posted to the UI
                // thread, which writes the message and value into the status and appends the
                // message to the log.
                AlignmentResult result = await System.Threading.Tasks.Task.Run(() =>
                    ScanAligner.AlignRigid(targetGeometry, sourceGeometry, settings,
                        (value, message) =>
                        {
                            Application.Instance.AsyncInvoke(() =>
                            {
                                _statusLabel.Text = string.Format(Localization.T("StatusProgress"), message, value);
                                _logArea.Append(message + "\n", true);
                            });
                        }));

                var doc = RhinoDoc.ActiveDoc;
                // The object is looked up again because it may have been deleted while the aligner
                // ran.
                var obj = doc.Objects.Find(sourceIdBefore);
                if (obj == null) throw new InvalidOperationException(Localization.T("ErrorSourceGone"));

                // The transform is applied to a duplicate of the geometry currently in the
                // document. Duplicating avoids transforming the document's own instance before
                // Replace.
                GeometryBase transformedGeometry = obj.Geometry.Duplicate();
                transformedGeometry.Transform(result.Matrix);

                // Grouping the replace in one undo record lets a single Undo revert it.
                // EndUndoRecord is called before the success flag is checked, so a refused replace
                // still closes the record.
                uint undoSerial = doc.BeginUndoRecord("Allineamento scansioni (ScanAlign)");
                bool replaced = ReplaceGeometry(doc, sourceIdBefore, transformedGeometry);
                doc.EndUndoRecord(undoSerial);

                if (!replaced) throw new InvalidOperationException(Localization.T("ErrorReplaceFailed"));

                doc.Views.Redraw();

                // Restore state is stored only after the replace succeeded.
                _lastAppliedMatrix = result.Matrix;
                _lastResult = result;
                _restoreButton.Enabled = true;

                _statusLabel.Text = string.Format(
                    Localization.T("StatusDone"),
                    result.Rms, result.Median, result.P95, result.ElapsedSeconds);
                _statusLabel.TextColor = Accent;
                _deviationLabel.Text = string.Format(
                    Localization.T("DeviationTemplate"),
                    result.DeviationPercentBefore, result.DeviationPercentAfter);
            }
            catch (Exception ex)
            {
                _lastError = ex.Message;
                _statusLabel.Text = string.Format(Localization.T("StatusError"), ex.Message);
                _statusLabel.TextColor = ErrorColor;
            }
            finally
            {
                // Restore is not re-enabled here; only the success path turns it on.
                _alignButton.Enabled = true;
                _pickTargetButton.Enabled = true;
                _pickSourceButton.Enabled = true;
            }
        }

        void RestoreLastAlignment()
        {
            if (_lastAppliedMatrix == null || _currentSourceId == null) return;
            // TryGetInverse fails for a singular matrix. The error is shown but no stored state
            // changes.
            if (!_lastAppliedMatrix.Value.TryGetInverse(out var inverse))
            {
                _statusLabel.Text = Localization.T("ErrorNoInverse");
                _statusLabel.TextColor = ErrorColor;
                return;
            }

            var doc = RhinoDoc.ActiveDoc;
            var obj = doc.Objects.Find(_currentSourceId.Value);
            if (obj == null)
            {
                _statusLabel.Text = Localization.T("ErrorSourceNotFound");
                _statusLabel.TextColor = ErrorColor;
                return;
            }

            // The inverse is applied to the object's current geometry, so any edits made after
            // alignment are transformed back along with it.
            GeometryBase restoredGeometry = obj.Geometry.Duplicate();
            restoredGeometry.Transform(inverse);

            uint undoSerial = doc.BeginUndoRecord("Ripristina allineamento scansioni (ScanAlign)");
            bool replaced = ReplaceGeometry(doc, _currentSourceId.Value, restoredGeometry);
            doc.EndUndoRecord(undoSerial);
            // A refused replace keeps the matrix, so Restore can be tried again.
            if (!replaced)
            {
                // Clearing the result makes a later language switch show this error instead of the
                // earlier alignment figures.
                _lastResult = null;
                _lastError = Localization.T("ErrorReplaceFailed");
                _statusLabel.Text = string.Format(Localization.T("StatusError"), _lastError);
                _statusLabel.TextColor = ErrorColor;
                return;
            }
            doc.Views.Redraw();

            // Resetting the matrix and disabling the button stop the inverse from being applied
            // twice.
            _restoreButton.Enabled = false;
            _lastAppliedMatrix = null;
            _lastResult = null;
            _lastError = null;
            _deviationLabel.Text = string.Empty;
            _statusLabel.Text = Localization.T("StatusRestored");
            _statusLabel.TextColor = Accent;
        }
    }
}
