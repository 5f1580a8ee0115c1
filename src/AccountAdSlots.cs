/*
 * Builds a fixed-height strip docked at the top of its host, with a share notice above a grid of
 * advertisement placeholders. The share notice has a button that opens SoftwareShareDialog. Below
 * it, a 4×3 grid holds a scrolling marquee across the whole top row and another across the whole
 * bottom row, with four center cards between them. Only the first center card loads an embedded
 * image. The other cards show their caption through SlotCard's rounded painting. None of the slots
 * carry links or data.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

/// <summary>Static advertisement-location placeholders. They are not stock, tasks or session data.</summary>
internal sealed class AccountAdSlots : UserControl
{
    internal AccountAdSlots()
    {
        this.Name = "AccountAdSlots"; Dock = DockStyle.Top; Height = 292; Padding = new Padding(8, 4, 8, 6);
        Panel share = new Panel { Name = "AccountShareNotice", Dock = DockStyle.Top, Height = 46 };
        SteelButton shareButton = new SteelButton { Name = "OpenSoftwareShare", Text = "软件分享", AccessibleName = "软件分享", Dock = DockStyle.Right, Width = 112, Font = new Font("Microsoft YaHei UI", 9.5f), Margin = Padding.Empty };
        Panel campaignText = new Panel { Dock = DockStyle.Fill };
        Label campaign = new Label { Name = "AccountShareCampaign", Text = SoftwareShareModel.CampaignText, Dock = DockStyle.Top, Height = 24, ForeColor = SteelTheme.Accent, Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold) };
        Label boundary = new Label { Text = "真实推荐下载：未接入 / 待核验；规则待配置，不自动发放权益。", Dock = DockStyle.Top, Height = 22, ForeColor = SteelTheme.Muted };
        // WinForms docks from the last-added control backwards, so adding boundary first puts
        // campaign above it.
        campaignText.Controls.Add(boundary); campaignText.Controls.Add(campaign);
        share.Controls.Add(campaignText); share.Controls.Add(shareButton);
        // The dialog is owned by the hosting form, and the using block disposes it after the modal
        // close, which also runs the dialog's demo reset.
        shareButton.Click += delegate { using (SoftwareShareDialog dialog = new SoftwareShareDialog()) { dialog.ShowDialog(this.FindForm()); } };
        TableLayoutPanel grid = new TableLayoutPanel { Name = "AdSlotGrid", Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 3, Margin = Padding.Empty };
        for (int i = 0; i < 4; i++) { grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f)); }
        foreach (float height in new[] { 25f, 50f, 25f })
        {
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, height));
        }
        // GetControlFromPosition returns the marquee just added at (0,0) so that it can span all
        // four columns. The bottom marquee at row 2 gets the same treatment.
        grid.Controls.Add(new AccountAdMarquee("上方", 8) { Name = "TopAdMarquee", Dock = DockStyle.Fill, Margin = Padding.Empty }, 0, 0); grid.SetColumnSpan(grid.GetControlFromPosition(0, 0), 4);
        grid.Controls.Add(new AccountAdMarquee("下方", 8) { Name = "BottomAdMarquee", Dock = DockStyle.Fill, Margin = Padding.Empty }, 0, 2); grid.SetColumnSpan(grid.GetControlFromPosition(0, 2), 4);
        for (int i = 0; i < 4; i++)
        {
            grid.Controls.Add(NewSlot(i + 1, "center"), i, 1);
        }
        // The Fill grid is added before the Top-docked share panel, so the share panel docks first
        // and the grid takes whatever height is left.
        Controls.Add(grid);
        Controls.Add(share);
    }

    private static Control NewSlot(int number, string position)
    {
        // The "00" format pads the number, so number 1 gives the caption "…01 · 空位" and the name
        // "EmptyAdSlot1". Tag keeps the position string.
        SlotCard card = new SlotCard { Name = "EmptyAdSlot" + number, Tag = position, Text = (position == "center" ? "中心大广告位 " : "广告位 ") + number.ToString("00") + " · 空位", Dock = DockStyle.Fill, Margin = new Padding(4), AccessibleDescription = "静态空位，未分配，无链接或跟踪" };
        if (position == "center" && number == 1)
        {
            PictureBox picture = new PictureBox
            {
                Name = "CenterAd01Image",
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White,
                AccessibleName = "云岭茶庄白茶广告",
                AccessibleDescription = "用户指定成品图，完整等比显示，无链接或跟踪"
            };
            // Without the "CenterAd01" manifest resource, the InvalidOperationException propagates
            // out of the AccountAdSlots constructor. The finally block disposes the stream on both
            // the success and the failure path.
            Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("CenterAd01");
            try
            {
                if (resource == null) { throw new InvalidOperationException("缺少中间第一个广告位图片资源，请重新下载完整程序。"); }
                // Image.FromStream needs its stream kept alive for as long as the image is used.
                // Copying into a new Bitmap lets both the stream and the loaded image be released
                // at once.
                using (Image loaded = Image.FromStream(resource)) { picture.Image = new Bitmap(loaded); }
            }
            finally { if (resource != null) { resource.Dispose(); } }
            // PictureBox does not dispose its own Image, so this handler frees the Bitmap copy
            // when the box is disposed.
            picture.Disposed += delegate { if (picture.Image != null) { picture.Image.Dispose(); picture.Image = null; } };
            // The caption is cleared so that SlotCard paints no text under the picture.
            card.Text = ""; card.AccessibleDescription = picture.AccessibleDescription; card.Controls.Add(picture);
        }
        return card;
    }

    private sealed class SlotCard : Control
    {
        internal SlotCard() { DoubleBuffered = true; ResizeRedraw = true; }
        protected override void OnPaint(PaintEventArgs e)
        {
            // When either side is under 16 pixels, nothing is painted.
            if (Width < 16 || Height < 16) { return; }
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel inset places the one-pixel pen on pixel centers, which keeps the
            // whole stroke inside the control.
            using (GraphicsPath path = RoundedGeometry.Outline(new RectangleF(.5f, .5f, Width - 1, Height - 1), 8))
            using (SolidBrush fill = new SolidBrush(Color.White)) using (Pen pen = new Pen(SteelTheme.Line))
            { e.Graphics.FillPath(fill, path); e.Graphics.DrawPath(pen, path); }
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, SteelTheme.Accent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
