/*
 * A modal form that loads an EventsFilter into its controls when shown and writes the edited
 * values back into that same object when OK is pressed. The caller assigns Filter (and optionally
 * UIService) after construction; OnLoad then calls BindToFilter, which formats the ID ranges as
 * text. OnOK calls ParseParams to rebuild the filter from the controls, and only a successful
 * parse sets DialogResult.OK. Because ParseParams writes straight into Filter, a failed parse
 * leaves that object partly updated.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

using LanreNo.Commander.AssemblyResources;
using LanreNo.Commander.ManagementObjectModel;

#pragma warning disable CA1014 // Mark assemblies with CLSCompliantAttribute
namespace LanreNo.Commander.Dialogs
#pragma warning restore CA1014 // Mark assemblies with CLSCompliantAttribute
{
    internal partial class EventFilterDlg : Form
    {
        #region Constructs

        public EventFilterDlg()
        {
            InitializeComponent();            
            
            System.Drawing.Bitmap bmp = Resource.EventFilterHeaderImage;
            // The parameterless MakeTransparent treats the colour of the bitmap's lower-left pixel
            // as transparent.
            bmp.MakeTransparent();
            pbx.Image = bmp;
        }
        #endregion        

        #region Properties
        public EventsFilter Filter { get; set; }
        public UIService UIService { get; set; }
        #endregion

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Binding runs here rather than in the constructor so that Filter, assigned after
            // construction, is already set.
            BindToFilter();
        }

        private void BindToFilter()
        {
            // The units are added before the null check so the list is filled even without a
            // filter. Their order must match the numeric values of TimePeriodUnit, since the
            // selected index is cast to and from that enum.
            cbxUnits.Items.AddRange(new string[] { Resource.Minutes, Resource.Hours, Resource.Days });

            if (Filter == null)
            {
                return;
            }

            cbxUnits.SelectedIndex = (int)Filter.Period.Unit;
            // A stored period outside the designer's 1 to 24 range makes NumericUpDown throw here.
            nupPeriod.Value = Filter.Period.Period;

            chkCritical.Checked = Filter.IncludeCritical;
            chkError.Checked = Filter.IncludeError;
            chkWarning.Checked = Filter.IncludeWarning;
            chkInformation.Checked = Filter.IncludeInformation;
            chkVerbose.Checked = Filter.IncludeVerbose;

            // Included ranges come first, then excluded ones with a leading minus, all joined by
            // commas. For example, included 5 and 10–20 plus excluded 30 give "5,10-20,-30", which
            // ParseParams reads back into the same lists.
            StringBuilder sb = new StringBuilder();
            foreach (EventsFilter.Range range in Filter.IncludedIds)
            {
                if (sb.Length > 0)
                {
                    sb.Append(",");
                }
                AddRange(sb, range, false);
            }
            foreach (EventsFilter.Range range in Filter.ExcludedIds)
            {
                if (sb.Length > 0)
                {
                    sb.Append(",");
                }
                AddRange(sb, range, true);
            }

            txtIDs.Text = sb.ToString();
        }

        private void AddRange(StringBuilder sb, EventsFilter.Range range, bool exclude)
        {
            if (exclude)
            {
                sb.Append("-");
            }
            if (range.IsSingle)
            {
                sb.Append(range.Start);
            }
            else
            {
                sb.AppendFormat("{0}-{1}", range.Start, range.End);
            }
        }

        private bool ParseParams()
        {
            Filter.Period = new EventsFilter.TimePeriod()
            {
                Period = (int)nupPeriod.Value,
                Unit = (EventsFilter.TimePeriodUnit)cbxUnits.SelectedIndex
            };

            Filter.IncludeCritical = chkCritical.Checked;
            Filter.IncludeError = chkError.Checked;
            Filter.IncludeWarning = chkWarning.Checked;
            Filter.IncludeInformation = chkInformation.Checked;
            Filter.IncludeVerbose = chkVerbose.Checked;

            // Both lists are cleared before parsing. Any ranges added before a bad piece is
            // reached stay in the filter.
            Filter.IncludedIds.Clear();
            Filter.ExcludedIds.Clear();
            if (txtIDs.Text.Length > 0)
            {
                string[] pieces = txtIDs.Text.Split(new char[]{ ',' });
                if (pieces != null && pieces.Length > 0)
                {
                    foreach (string text in pieces)
                    {
                        string p = text.Trim();
                        // An empty piece, as from "1,,2" or a trailing comma, rejects the whole
                        // entry.
                        if (string.IsNullOrEmpty(p))
                        {
                            return false;
                        }
                        bool exclude = false;
                        if (p.StartsWith("-"))
                        {
                            exclude = true;
                            p = p.Substring(1);
                        }
                        EventsFilter.Range r;
                        // After any leading minus is stripped, exactly two parts mean a range. For
                        // example, "-10-20" becomes excluded 10–20. A string like "1-2-3" splits
                        // into three parts and then fails the single-number parse.
                        string []items = p.Split(new char[]{'-'});
                        if (items != null && items.Length == 2)
                        {
                            int start;
                            int end;
                            if (!int.TryParse(items[0], out start) ||
                                !int.TryParse(items[1], out end))
                            {
                                return false;
                            }
                            // A reversed range such as "20-10" is rejected rather than swapped.
                            if (start > end)
                            {
                                return false;
                            }
                            r = new EventsFilter.Range() { Start = start, End = end };
                        }
                        else
                        {
                            int num;
                            if (!int.TryParse(p, out num))
                            {
                                return false;
                            }
                            r = new EventsFilter.Range() { Start = num, End = num };
                        }
                        if (exclude)
                        {
                            Filter.ExcludedIds.Add(r);
                        }
                        else
                        {
                            Filter.IncludedIds.Add(r);
                        }
                    }
                }
            }

            return true;
        }

        private void OnOK(object sender, EventArgs e)
        {
            // When parsing fails, the form stays open, and the error is shown only if a UIService
            // was supplied.
            if (!ParseParams())
            {
                if (this.UIService != null)
                {
                    this.UIService.ShowError(Resource.CheckEventFilterParams);
                }
                return;
            }
            // Only an accepted entry closes the dialog; butOK carries no DialogResult of its own.
            this.DialogResult = DialogResult.OK;
        }
    }
}
