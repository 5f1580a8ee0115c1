/*
 * One row of a steel-section need table. The top row holds a number label, a product combo box,
 * four text inputs, a review link and a delete button; a hint line and a collapsible details panel
 * sit below. Every edit to the product or an input re-parses the spec through
 * SteelSectionSpec.Parse, refreshes the hint and recomputes the row height. A height change raises
 * RowHeightChanged so the container can lay the rows out again. ApplyWidth widens the open-ended
 * columns when the host offers more than InputWidth.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

// Product combo + integrated specification + collapsed validation/details.
internal class SectionNeedRow : TableLayoutPanel {
	internal const int InputWidth = 828;
	/// <summary>
	/// These widths sum to InputWidth (828), so at the base width no extra space is handed out.
	/// </summary>
	internal static readonly int[] InputColumns = {52, 128, 220, 100, 100, 104, 54, 70};
	private int appliedWidth;
	internal SteelSectionSpec Parsed;
	internal string OriginalBeforeReview;
	internal readonly ComboBox Product = new ComboBox {
		DropDownStyle = ComboBoxStyle.DropDown, Width = 120, MaxLength = 30,
		DropDownWidth = 120, MaxDropDownItems = 10, IntegralHeight = false
	};
	internal readonly TextBox Spec = new TextBox { MaxLength = 80 };
	internal readonly TextBox Material = new TextBox { MaxLength = 30 };
	internal readonly TextBox Origin = new TextBox { MaxLength = 30 };
	internal readonly TextBox Company = new TextBox { MaxLength = 60 };
	internal readonly Label Number = new SteelRowNumber { Dock = DockStyle.Fill,
		Margin = Padding.Empty, TextAlign = ContentAlignment.MiddleLeft,
		ForeColor = SteelTheme.Muted };
	internal readonly RoundedDeleteButton Delete = new RoundedDeleteButton { Text = "删除", Anchor = AnchorStyles.Left };
	internal readonly LinkLabel Review = new LinkLabel { Text = "校对", AutoSize = true,
		Anchor = AnchorStyles.Left, Margin = new Padding(4) };
	internal readonly Label Hint = new Label { AutoSize = false, Dock = DockStyle.Fill,
		Margin = new Padding(52, 0, 0, 0), ForeColor = SteelTheme.Muted, AutoEllipsis = true };
	private Action rowHeightChanged;
	private bool expanded;
	private readonly FlowLayoutPanel details = new FlowLayoutPanel {
		Dock = DockStyle.Fill, WrapContents = true, Margin = new Padding(52, 0, 0, 0),
		Visible = false };
	internal readonly Label Trace = new Label { AutoSize = true, MaximumSize = new Size(726, 0) };
	internal static void AddInputColumns(TableLayoutPanel table) {
		SetInputColumns(table, InputWidth);
	}

	internal static void SetInputColumns(TableLayoutPanel table, int width) {
		// Table-only distribution: keep every control at its original width and
		// hand any extra panel space to the four open-ended input columns.
		var extra = Math.Max(0, width - InputWidth);
		// Half of the extra space goes to the spec column and the remainder is split 34/33/rest
		// among material, origin and company. For width 928 the extra is 100: spec gets 50, and
		// 17, 16 and 17 go to the next three columns. The last share takes what is left, so
		// rounding loses no pixels.
		var half = extra * 50 / 100;
		var rest = extra - half;
		var shares = new[] { 0, 0, half,
			rest * 34 / 100, rest * 33 / 100,
			rest - rest * 34 / 100 - rest * 33 / 100, 0, 0 };
		// The styles are rebuilt only when the count differs, for example on a table that has none
		// yet; otherwise the existing styles are resized in place.
		if (table.ColumnStyles.Count != InputColumns.Length) {
			table.ColumnStyles.Clear();
			foreach (var column in InputColumns)
				table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, column));
		}
		for (var i = 0; i < InputColumns.Length; i++) {
			table.ColumnStyles[i].SizeType = SizeType.Absolute;
			table.ColumnStyles[i].Width = InputColumns[i] + shares[i];
		}
	}
	internal void ApplyWidth(int width) {
		// Widths below InputWidth are clamped up, so the columns never shrink below their base
		// sizes.
		var actual = Math.Max(InputWidth, width);
		appliedWidth = actual;
		SetInputColumns(this, actual);
	}
	internal event Action RowHeightChanged { add { rowHeightChanged += value; } remove { rowHeightChanged -= value; } }

	internal SectionNeedRow() {
		Font = new Font("Microsoft YaHei UI", 9.5F);
		Dock = DockStyle.Fill; Height = 42; Margin = Padding.Empty;
		ColumnCount = 8; RowCount = 3;
		AddInputColumns(this);
		RowStyles.Add(new RowStyle(SizeType.Absolute, 42)); RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
		RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
		Product.Items.AddRange(SteelSectionSpec.Products.Cast<object>().ToArray());
		Product.Margin = new Padding(4, 7, 4, 0);
		// The popup height depends on ItemHeight, which can change with the font or once the
		// handle exists, so it is recomputed on each of these events and before every drop-down.
		Product.FontChanged += delegate { LimitProductPopup(); };
		Product.HandleCreated += delegate { LimitProductPopup(); };
		Product.DropDown += delegate { LimitProductPopup(); };
		LimitProductPopup();
		Controls.Add(Number, 0, 0); Controls.Add(Product, 1, 0);
		foreach (var p in new[] {
			new { Edit = Spec, Col = 2, Width = 212 }, new { Edit = Material, Col = 3, Width = 92 },
			new { Edit = Origin, Col = 4, Width = 92 }, new { Edit = Company, Col = 5, Width = 96 }
		}) {
			Controls.Add(new RoundedInputPanel(p.Edit) { Width = p.Width, Anchor = AnchorStyles.Left }, p.Col, 0);
		}
		Controls.Add(Review, 6, 0); Controls.Add(Delete, 7, 0);
		Controls.Add(Hint, 0, 1); SetColumnSpan(Hint, 8); Controls.Add(details, 0, 2); SetColumnSpan(details, 8);
		Spec.AccessibleName = "规格（完整或部分，毫米）";
		Product.AccessibleName = "品名（可自定义或选择官网目录，留空不限）";
		foreach (var edit in new[] { Spec, Material, Origin, Company }) edit.TextChanged += delegate { RefreshSpec(); };
		Product.TextChanged += delegate { RefreshSpec(); };
		Review.LinkClicked += delegate { ToggleReview(); };
		SteelTheme.Apply(this);
		RefreshSpec();
	}
	internal void LoadRaw(string raw) { Spec.Text = raw ?? ""; RefreshSpec(); }
	internal bool Empty {
		get {
			return string.IsNullOrWhiteSpace(Product.Text) && new[] { Spec, Material, Origin, Company }
				.All(x => string.IsNullOrWhiteSpace(x.Text));
		}
	}
	/// <summary>
	/// The result must agree with the row heights that UpdateRowHeight sets: 42 for the input row,
	/// 24 for the hint row when anything is entered, and 138 for the details panel when it is
	/// expanded.
	/// </summary>
	internal int LayoutHeight { get { return 42 + (Empty ? 0 : 24) + (expanded ? 138 : 0); } }
	internal void RefreshSpec() {
		Parsed = SteelSectionSpec.Parse(Spec.Text, "", Product.Text);
		// When every field is blank the hint is cleared, so an untouched row shows no parse
		// summary.
		Hint.Text = Empty ? "" : Parsed.Summary;
		Hint.ForeColor = Parsed.Error != null ? Color.FromArgb(160, 74, 58) : SteelTheme.Muted;
		if (expanded) BuildDetails();
		UpdateRowHeight();
	}
	internal void ToggleReview() {
		// The pre-review text is captured only on the first expansion. Later toggles keep it until
		// ClearValues resets it to null.
		if (!expanded && OriginalBeforeReview == null) OriginalBeforeReview = Spec.Text;
		expanded = !expanded; details.Visible = expanded; Review.Text = expanded ? "收起" : "校对";
		if (expanded) BuildDetails();
		UpdateRowHeight();
	}
	private void BuildDetails() {
		// Trace is added to the details panel only once and is reused on each rebuild.
		if (Trace.Parent != details) details.Controls.Add(Trace);
		Trace.Text = "原输入（校对前）：" + (OriginalBeforeReview ?? Spec.Text) + "\n当前完整规格：" + Spec.Text + "\n"
			+ Parsed.Summary + "\n大邱庄保留全部尺寸，按输入方向请求一次；我的钢管方管仅前两边双向、圆钢首直径；聊城圆管及方管（前两边双向，材质/公司/产地仅本地过滤）。未适配来源明确跳过，不代表无货。";
	}
	private void UpdateRowHeight() {
		Delete.Visible = !Empty; Hint.Visible = !Empty; RowStyles[1].Height = Empty ? 0 : 24;
		// The hint and details rows are collapsed to zero height rather than removed, so the grid
		// keeps its three rows.
		RowStyles[2].Height = expanded ? 138 : 0; int next = LayoutHeight;
		bool changed = Height != next; Height = next;
		// The delegate is copied to a local before the null check so the check and the call use
		// the same delegate.
		if (changed) { var changedEvent = rowHeightChanged; if (changedEvent != null) changedEvent(); }
	}
	private void LimitProductPopup() {
		Product.IntegralHeight = false; Product.MaxDropDownItems = 10;
		// The height fits ten items plus two pixels; IntegralHeight is turned off so the box does
		// not snap the height to whole items.
		Product.DropDownHeight = Product.ItemHeight * Product.MaxDropDownItems + 2;
	}
	protected override void Dispose(bool disposing) {
		// Trace is disposed here only when it never joined the details panel; once it has a
		// parent, it is disposed as that panel's child control.
		if (disposing && Trace.Parent == null) Trace.Dispose();
		base.Dispose(disposing);
	}
	internal void ClearValues() {
		// The row is collapsed first so the details are hidden and the height is reset; only then
		// is the captured original text discarded.
		if (expanded) ToggleReview();
		OriginalBeforeReview = null;
		Product.SelectedIndex = -1; Product.Text = "";
		foreach (var edit in new[] { Spec, Material, Origin, Company }) edit.Clear();
		RefreshSpec();
	}
}
