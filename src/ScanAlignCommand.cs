/*
 * Registers the ScanAlign command, which shows one ScanAlignForm window and brings it to the front
 * on repeated runs. A new window is created only when none exists or the previous one was
 * disposed.
 */
using System;
using Rhino;
using Rhino.Commands;
using ScanAlignRhino.UI;

namespace ScanAlignRhino
{
    [System.Runtime.InteropServices.Guid("6F1B2C3D-8A4E-4F5A-9B0C-1D2E3F4A5B6C")]
    public class ScanAlignCommand : Command
    {
        public ScanAlignCommand() { Instance = this; }

        public static ScanAlignCommand Instance { get; private set; }

        public override string EnglishName => "ScanAlign";

        private ScanAlignForm _form;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (_form == null || _form.IsDisposed)
            {
                _form = new ScanAlignForm();
                // Clearing the field when the window closes lets the next run build a fresh
                // window.
                _form.Closed += (s, e) => _form = null;
            }

            _form.Show();
            _form.BringToFront();

            return Result.Success;
        }
    }
}
