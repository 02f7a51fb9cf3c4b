// Stand-in for the maker's shared library (Jam.Forms.Wizard): a wizard with a header, its pages
// and a row of Back, Next and Cancel buttons.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Jam.Forms.Wizard
{
    /// <summary>
    /// One page of a Wizard.
    /// </summary>
    public class WizardPage : Panel
    {
        private string m_HeaderDescription;

        public event EventHandler ShowFromNext;

        public event EventHandler ShowFromBack;

        public bool IsFinishPage { get; set; }

        /// <summary>
        /// The text the wizard's header shows while this page is the current one.
        /// </summary>
        public string HeaderDescription
        {
            get { return m_HeaderDescription; }
            set
            {
                m_HeaderDescription = value;
                var wizard = Parent as Wizard;
                if (wizard != null)
                {
                    wizard.UpdateHeader();
                }
            }
        }

        internal void RaiseShowFromNext()
        {
            if (ShowFromNext != null)
            {
                ShowFromNext(this, EventArgs.Empty);
            }
        }

        internal void RaiseShowFromBack()
        {
            if (ShowFromBack != null)
            {
                ShowFromBack(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// Shows one page of Pages at a time between a header and the button row.
    /// </summary>
    public class Wizard : UserControl
    {
        #region Fields

        private readonly Label m_Header;
        private readonly Panel m_ButtonRow;
        private readonly Button m_BackButton;
        private readonly Button m_NextButton;
        private readonly Button m_CancelButton;
        private WizardPage m_CurrentPage;

        #endregion

        #region Constructor

        public Wizard()
        {
            Pages = new List<WizardPage>();

            m_Header = new Label { Name = "header", Dock = DockStyle.Top, Height = 50, Padding = new Padding(12, 0, 0, 0), TextAlign = ContentAlignment.MiddleLeft, BackColor = SystemColors.Window };
            m_Header.Font = new Font(m_Header.Font, FontStyle.Bold);
            m_ButtonRow = new Panel { Name = "buttonRow", Dock = DockStyle.Bottom, Height = 44 };
            m_BackButton = new Button { Name = "backButton", Text = "< Back", Size = new Size(88, 28), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            m_NextButton = new Button { Name = "nextButton", Text = "Next >", Size = new Size(88, 28), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            m_CancelButton = new Button { Name = "cancelButton", Text = "Cancel", Size = new Size(88, 28), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            m_BackButton.Click += BackButtonClick;
            m_NextButton.Click += NextButtonClick;
            m_CancelButton.Click += CancelButtonClick;
            m_ButtonRow.Controls.AddRange(new Control[] { m_BackButton, m_NextButton, m_CancelButton });
            m_ButtonRow.Resize += (pSender, pArgs) => PlaceButtons();
            Controls.Add(m_Header);
            Controls.Add(m_ButtonRow);
        }

        #endregion

        #region Properties and events

        /// <summary>
        /// Raised by Cancel; the form closes unless a handler sets Cancel.
        /// </summary>
        public event CancelEventHandler CloseFromCancel;

        public List<WizardPage> Pages { get; private set; }

        public bool NextEnabled
        {
            get { return m_NextButton.Enabled; }
            set { m_NextButton.Enabled = value; }
        }

        public bool BackEnabled
        {
            get { return m_BackButton.Enabled; }
            set { m_BackButton.Enabled = value; }
        }

        public bool CancelEnabled
        {
            get { return m_CancelButton.Enabled; }
            set { m_CancelButton.Enabled = value; }
        }

        #endregion

        #region Navigation

        /// <summary>
        /// Shows the page and raises its ShowFromNext.
        /// </summary>
        public void NextTo(WizardPage pPage)
        {
            ShowPage(pPage);
            pPage.RaiseShowFromNext();
        }

        internal void UpdateHeader()
        {
            m_Header.Text = m_CurrentPage == null ? string.Empty : m_CurrentPage.HeaderDescription;
        }

        /// <summary>
        /// Makes the page the only visible one and enables Next, Cancel and, but on the first
        /// page, Back, so that the page's handlers can disable them afterwards.
        /// </summary>
        private void ShowPage(WizardPage pPage)
        {
            m_CurrentPage = pPage;

            foreach (WizardPage page in Pages)
            {
                page.Visible = page == pPage;
            }

            UpdateHeader();
            m_NextButton.Text = pPage.IsFinishPage ? "Finish" : "Next >";
            NextEnabled = true;
            CancelEnabled = true;
            BackEnabled = Pages.IndexOf(pPage) > 0;
        }

        private void NextButtonClick(object pSender, EventArgs pEventArgs)
        {
            if (m_CurrentPage.IsFinishPage)
            {
                FindForm().Close();
                return;
            }

            int index = Pages.IndexOf(m_CurrentPage);
            if (index + 1 < Pages.Count)
            {
                NextTo(Pages[index + 1]);
            }
        }

        private void BackButtonClick(object pSender, EventArgs pEventArgs)
        {
            int index = Pages.IndexOf(m_CurrentPage);
            if (index > 0)
            {
                ShowPage(Pages[index - 1]);
                Pages[index - 1].RaiseShowFromBack();
            }
        }

        private void CancelButtonClick(object pSender, EventArgs pEventArgs)
        {
            var args = new CancelEventArgs();
            if (CloseFromCancel != null)
            {
                CloseFromCancel(this, args);
            }

            if (!args.Cancel)
            {
                FindForm().Close();
            }
        }

        #endregion

        #region Layout

        /// <summary>
        /// The first page shows when the wizard first appears, unless NextTo chose one before.
        /// </summary>
        protected override void OnLoad(EventArgs pEventArgs)
        {
            base.OnLoad(pEventArgs);

            if (m_CurrentPage == null && Pages.Count > 0)
            {
                ShowPage(Pages[0]);
            }
        }

        /// <summary>
        /// The pages fill the area between the header and the button row.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs pEventArgs)
        {
            base.OnLayout(pEventArgs);

            foreach (Control control in Controls)
            {
                if (control is WizardPage)
                {
                    control.Bounds = new Rectangle(0, m_Header.Height, ClientSize.Width, ClientSize.Height - m_Header.Height - m_ButtonRow.Height);
                }
            }
        }

        private void PlaceButtons()
        {
            int right = m_ButtonRow.ClientSize.Width - 12;
            m_CancelButton.Location = new Point(right - 88, 8);
            m_NextButton.Location = new Point(right - 88 - 100, 8);
            m_BackButton.Location = new Point(right - 88 - 100 - 94, 8);
        }

        #endregion
    }
}
