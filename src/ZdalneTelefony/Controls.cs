using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZdalneTelefony
{
    /// <summary>Płaski przycisk rysowany samodzielnie (zwykły, główny lub ostrzegawczy).</summary>
    public class FlatButton : Button
    {
        private bool hover;
        public bool Primary { get; set; }
        public bool Danger { get; set; }

        public FlatButton()
        {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            Cursor = Cursors.Hand;
            Font = Theme.Ui(9.5f, true);
            Size = new Size(120, 36);
            // With UserPaint set, OnPaint draws the whole button and the base look is never shown.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Color back = Primary ? Theme.Accent : Danger ? Theme.Danger : Theme.Card2;
            if (hover && Enabled) back = ControlPaint.Light(back, 0.15f);
            // Disabled overrides hover and both styles, and Primary takes precedence over Danger.
            if (!Enabled) back = Theme.Card;
            Color fore = !Enabled ? Theme.Muted : Primary ? Theme.Bg : Theme.Text;
            // Clearing to the parent's colour makes the corners outside the rounded shape blend
            // in.
            e.Graphics.Clear(Parent != null ? Parent.BackColor : Theme.Bg);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = Theme.Round(new Rectangle(0, 0, Width - 1, Height - 1), 8))
            using (SolidBrush brush = new SolidBrush(back))
                e.Graphics.FillPath(brush, path);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, fore,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }

    /// <summary>Pozycja menu bocznego.</summary>
    public class NavButton : Button
    {
        private bool hover;
        public bool Selected { get; set; }

        public NavButton()
        {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            Cursor = Cursors.Hand;
            Height = 44;
            Font = Theme.Ui(10f, false);
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The selected item uses a fixed dark green with an accent bar 4 px wide, inset 6 px
            // top and bottom.
            e.Graphics.Clear(Selected ? Color.FromArgb(28, 58, 48) : hover ? Theme.Card : Theme.Sidebar);
            if (Selected)
                using (SolidBrush bar = new SolidBrush(Theme.Accent)) e.Graphics.FillRectangle(bar, 0, 6, 4, Height - 12);
            // Text starts at x 20 so it clears the selection bar.
            TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(20, 0, Width - 24, Height), Selected ? Theme.Text : Theme.Muted,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }

    /// <summary>Karta telefonu we flocie: nazwa, opis, stan i przyciski działań.</summary>
    public class PhoneCard : Panel
    {
        public string PhoneId { get; set; }
        public Label NameLabel { get; private set; }
        public Label MetaLabel { get; private set; }
        public FlatButton StartButton { get; private set; }
        public event EventHandler OpenClicked;
        public event EventHandler StartClicked;
        public event EventHandler FlashClicked;
        public event EventHandler EditClicked;
        public event EventHandler DeleteClicked;
        private readonly Label state;
        private Color dot = Theme.Muted;

        public PhoneCard()
        {
            Size = new Size(328, 200);
            Margin = new Padding(0, 0, 16, 16);
            BackColor = Theme.Card;
            Theme.EnableBuffer(this);
            NameLabel = new Label { ForeColor = Theme.Text, Font = Theme.Ui(12f, true), AutoEllipsis = true };
            NameLabel.SetBounds(16, 14, 296, 26);
            MetaLabel = new Label { ForeColor = Theme.Muted, Font = Theme.Ui(8.5f, false), AutoEllipsis = true };
            MetaLabel.SetBounds(16, 42, 296, 40);
            state = new Label { ForeColor = Theme.Muted, Font = Theme.Ui(9f, true) };
            state.SetBounds(34, 86, 278, 22);
            Controls.Add(NameLabel);
            Controls.Add(MetaLabel);
            Controls.Add(state);
            Action("Otwórz", 16, 116, 144, true, delegate { Raise(OpenClicked); });
            // Only Start is kept as a property, so callers can change its text or state.
            StartButton = Action("Start", 168, 116, 144, false, delegate { Raise(StartClicked); });
            Action("Wgraj system", 16, 156, 112, false, delegate { Raise(FlashClicked); });
            Action("Edytuj", 136, 156, 84, false, delegate { Raise(EditClicked); });
            FlatButton delete = Action("Usuń", 228, 156, 84, false, delegate { Raise(DeleteClicked); });
            delete.Danger = true;
        }

        private FlatButton Action(string text, int x, int y, int w, bool primary, EventHandler click)
        {
            FlatButton b = new FlatButton { Text = text, Primary = primary };
            b.SetBounds(x, y, w, 32);
            b.Click += click;
            Controls.Add(b);
            return b;
        }

        /// <summary>
        /// The event is raised only if it has subscribers. The sender is the card, so handlers can
        /// read PhoneId.
        /// </summary>
        private void Raise(EventHandler handler) { if (handler != null) handler(this, EventArgs.Empty); }

        public void SetOnline(bool online, string text, Color color)
        {
            state.Text = text;
            // When offline the text is muted, but the dot still takes the given colour.
            state.ForeColor = online ? color : Theme.Muted;
            dot = color;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The 10 px dot at (17, 91) sits left of the state label, which starts at x 34, and is
            // centred on the label row from 86 to 108.
            using (SolidBrush brush = new SolidBrush(dot)) e.Graphics.FillEllipse(brush, 17, 91, 10, 10);
            using (Pen edge = new Pen(Theme.Line)) e.Graphics.DrawRectangle(edge, 0, 0, Width - 1, Height - 1);
        }
    }
}
