/*
 * A WinForms control that estimates steel weight from a shape's dimensions, density, piece length
 * and piece count, with a free-text notes pane beside it. The constructor builds a two-column
 * layout and wires the events. Choosing a kind relabels and hides the four dimension inputs, and
 * editing any input clears the previous result. Calculating parses the visible inputs and passes
 * them to the static Calculate, which validates ranges and derives kg per metre, per piece and in
 * total. The figures are then shown and a text record is stored. Only that stored record can be
 * appended to the notes, and calculating never edits them.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Globalization;

internal sealed class SteelWeightCalculator : UserControl
{
    /// <summary>
    /// Upper bound for the metre weight, piece weight, total kilograms and tonnes. It is also the
    /// cap on a cross-section area in mm².
    /// </summary>
    private const double MaximumWeight = 1e12;
    private readonly ComboBox kindBox;
    private readonly TextBox densityBox;
    private readonly TextBox lengthBox;
    private readonly TextBox quantityBox;
    private readonly Label resultLabel;
    private readonly Label errorLabel;
    private readonly Button appendButton;
    private readonly TextBox notesBox;
    /// <summary>
    /// Four fixed slots, the most any kind needs (H-beam and channel); kinds with fewer dimensions
    /// hide the extra slots.
    /// </summary>
    private readonly Label[] dimensionLabels = new Label[4];
    private readonly TextBox[] dimensionBoxes = new TextBox[4];
    /// <summary>
    /// Result cells in order: metre weight, piece weight, total and tonnes, laid out two per row in
    /// the card.
    /// </summary>
    private readonly Label[] resultMetrics = new Label[4];
    /// <summary>
    /// These two are set together only by a successful calculation and cleared together by
    /// InvalidateResult, so the append button never offers a record for inputs that have since
    /// changed.
    /// </summary>
    private WeightResult lastResult;
    private string lastRecord;

    /// <summary>
    /// The order must match the combo box items added in the constructor, because the selected
    /// index is cast straight to this enum.
    /// </summary>
    internal enum SteelKind
    {
        RoundTube, RectangularTube, RoundBar, SquareBar, HexagonalBar, Plate,
        Angle, HBeam, Channel, CrossSection, Volume, KnownMetreWeight
    }

    /// <summary>
    /// Immutable result; Tonnes is derived from TotalKilograms, so 905.57 kg gives 0.90557 t.
    /// </summary>
    internal sealed class WeightResult
    {
        internal double KilogramsPerMetre { get; private set; }
        internal double KilogramsPerPiece { get; private set; }
        internal double TotalKilograms { get; private set; }
        internal double Tonnes { get { return TotalKilograms / 1000d; } }
        internal WeightResult(double perMetre, double perPiece, double total)
        { KilogramsPerMetre = perMetre; KilogramsPerPiece = perPiece; TotalKilograms = total; }
    }

    internal SteelWeightCalculator()
    {
        Name = "SteelWeightCalculator";
        Dock = DockStyle.Fill;
        Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Regular);
        AutoScaleMode = AutoScaleMode.Font;
        MinimumSize = new Size(880, 300);
        BackColor = Color.FromArgb(246, 248, 251);
        Padding = new Padding(8);

        // The left 62% holds the scrollable input form and the right 38% holds the notes pane.
        TableLayoutPanel mainSplit = new TableLayoutPanel{Dock=DockStyle.Fill,Margin=new Padding(0),ColumnCount=2,RowCount=1};
        mainSplit.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,62f));
        mainSplit.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,38f));
        mainSplit.RowStyles.Add(new RowStyle(SizeType.Percent,100f));
        Controls.Add(mainSplit);

        Panel leftScroll = new Panel{Dock=DockStyle.Fill,AutoScroll=true,Margin=new Padding(0,0,10,0)};
        mainSplit.Controls.Add(leftScroll,0,0);

        // Four columns form two label/input pairs. Rows are added on demand by AddField and
        // AddWideRow, so the row numbers passed below follow the order of these calls, with the
        // title taking row 0.
        TableLayoutPanel form = new TableLayoutPanel();
        form.Name="WeightInputWorkspace"; form.Dock=DockStyle.Top; form.AutoSize=true;
        form.AutoSizeMode=AutoSizeMode.GrowAndShrink;
        form.ColumnCount=4; form.RowCount=0; form.RowStyles.Clear();
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,128f));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50f));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,128f));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50f));
        leftScroll.Controls.Add(form);

        Label calculatorTitle=NewTextLabel("重量计算  /  规格与数量");
        calculatorTitle.Font=new Font(Font,FontStyle.Bold);
        AddWideRow(form,calculatorTitle);

        kindBox = new ComboBox { Name = "WeightSteelKind", AccessibleName = "钢材类别", DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        kindBox.Items.AddRange(new object[] { "圆管", "方矩管", "圆钢", "方钢", "六角钢", "钢板 / 扁钢", "角钢", "H / 工字钢", "槽钢", "通用截面积", "通用体积（单件）", "已知米重" });
        AddField(form, "钢材类别", kindBox, 1, 0);
        form.SetColumnSpan(kindBox, 3);
        // Dimension boxes fill rows 2 and 3, two per row: indexes 0 and 1 go on row 2 and indexes
        // 2 and 3 on row 3, each at column 0 or 2. Their labels are placeholders until
        // UpdateDimensionLabels runs.
        for (int i = 0; i < 4; i++)
        {
            dimensionBoxes[i] = NewInput("WeightDimension" + (i+1).ToString(System.Globalization.CultureInfo.InvariantCulture), "");
            dimensionLabels[i] = AddField(form, "尺寸（mm）", dimensionBoxes[i], 2 + (i/2), (i%2)*2);
        }

        densityBox = NewInput("WeightDensity", "7850"); lengthBox = NewInput("WeightLength", "6"); quantityBox = NewInput("WeightQuantity", "1");
        AddField(form, "密度（kg/m³）", densityBox, 4, 0);
        AddField(form, "单件长度（m）", lengthBox, 4, 2);
        AddField(form, "件数（正整数）", quantityBox, 5, 0);

        FlowLayoutPanel actions = new FlowLayoutPanel{AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,WrapContents=true,Dock=DockStyle.Fill,Margin=new Padding(0,4,0,6)};
        Button calculate = NewButton("CalculateWeight", "计算重量"); calculate.Tag="primary";
        // Stays disabled until a calculation succeeds.
        appendButton = NewButton("AppendWeightNotes", "追加到右侧记录 →"); appendButton.Enabled = false;
        actions.Controls.Add(calculate); actions.Controls.Add(appendButton);
        AddWideRow(form, actions);

        TableLayoutPanel card = new TableLayoutPanel{Name="WeightResultCard",Dock=DockStyle.Fill,BackColor=Color.White,Padding=new Padding(8,2,8,4),Margin=new Padding(3,0,3,4),ColumnCount=2,RowCount=3};
        card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50f)); card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50f));
        card.RowStyles.Add(new RowStyle(SizeType.Absolute,26f)); card.RowStyles.Add(new RowStyle(SizeType.Absolute,46f)); card.RowStyles.Add(new RowStyle(SizeType.Absolute,46f)); card.Height=124; card.MinimumSize=new Size(0,124);
        resultLabel = NewTextLabel("计算结果 · 理论估算"); resultLabel.Name="WeightResult"; resultLabel.Margin=new Padding(3,2,3,2); resultLabel.Font=new Font(Font,FontStyle.Bold);
        card.Controls.Add(resultLabel,0,0); card.SetColumnSpan(resultLabel,2);
        // The metric at index 2 (total weight) is bold, and the cells fill the card's two lower
        // rows from left to right.
        for(int i=0;i<4;i++){Label metric=NewTextLabel("");metric.Name="WeightResultMetric"+i.ToString(System.Globalization.CultureInfo.InvariantCulture);metric.AutoSize=false;metric.TextAlign=ContentAlignment.MiddleLeft;metric.Font=new Font(Font.FontFamily,10.5f,i==2?FontStyle.Bold:FontStyle.Regular);metric.Margin=new Padding(3,0,3,0);resultMetrics[i]=metric;card.Controls.Add(metric,i%2,1+(i/2));}
        AddWideRow(form,card);

        errorLabel = NewTextLabel(""); errorLabel.Name = "WeightValidation"; errorLabel.AccessibleName = "输入校验提示"; AddWideRow(form,errorLabel);
        Label help = NewTextLabel("估算不含圆角、镀层及公差；标准型钢建议使用已知米重。"); AddWideRow(form,help);
        LinkLabel detailsToggle=new LinkLabel(); detailsToggle.Text="展开计算说明与输入范围"; detailsToggle.AutoSize=true; detailsToggle.Margin=new Padding(3,0,3,4); AddWideRow(form,detailsToggle);
        Label details=NewTextLabel("六角钢输入对边距离；H/工字钢与槽钢按矩形拼接。通用体积为单件体积，米重按单件长度折算。\r\n尺寸 ≤ 1,000,000 mm；长度、密度 ≤ 1,000,000；件数 ≤ 1,000,000,000；单项重量 ≤ 10¹² kg。通用截面积 ≤ 10¹² mm²，体积及已知米重 ≤ 10⁹。计算不会改写右侧记录。"); AddWideRow(form,details);
        // The details row starts collapsed to zero height so it takes no space while hidden; the
        // toggle below switches it to AutoSize when it is shown.
        int detailsRow=form.GetRow(details); details.Visible=false; form.RowStyles[detailsRow].SizeType=SizeType.Absolute; form.RowStyles[detailsRow].Height=0;
        detailsToggle.LinkClicked += delegate{bool show=!details.Visible;details.Visible=show;form.RowStyles[detailsRow].SizeType=show?SizeType.AutoSize:SizeType.Absolute;form.RowStyles[detailsRow].Height=0;detailsToggle.Text=show?"收起计算说明与输入范围":"展开计算说明与输入范围";};

        TableLayoutPanel notesPanel=new TableLayoutPanel{Name="WeightNotesWorkspace",Dock=DockStyle.Fill,BackColor=Color.White,ColumnCount=1,RowCount=4,Margin=new Padding(0),Padding=new Padding(6,0,6,0),AutoSize=false,GrowStyle=TableLayoutPanelGrowStyle.FixedSize};
        notesPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f));
        notesPanel.RowStyles.Add(new RowStyle(SizeType.Absolute,28f));
        notesPanel.RowStyles.Add(new RowStyle(SizeType.Absolute,26f));
        notesPanel.RowStyles.Add(new RowStyle(SizeType.Percent,100f));
        notesPanel.RowStyles.Add(new RowStyle(SizeType.Absolute,48f));
        mainSplit.Controls.Add(notesPanel,1,0);
        Label notesTitle=NewTextLabel("自由记录");notesTitle.Font=new Font(Font,FontStyle.Bold);notesTitle.Margin=new Padding(3,2,3,2);notesTitle.AutoSize=false;notesTitle.TextAlign=ContentAlignment.MiddleLeft;notesPanel.Controls.Add(notesTitle,0,0);
        Label notesHint=NewTextLabel("自由编辑 · 计算不覆盖 · 退出后清空");
        notesHint.AutoSize=false;notesHint.TextAlign=ContentAlignment.MiddleLeft;notesHint.Margin=new Padding(3,0,3,2);notesPanel.Controls.Add(notesHint,0,1);
        notesBox=new TextBox();notesBox.Name="WeightNotes";notesBox.AccessibleName="自由记录";notesBox.Multiline=true;notesBox.AcceptsReturn=true;notesBox.AcceptsTab=true;notesBox.ScrollBars=ScrollBars.Both;notesBox.WordWrap=false;notesBox.MaxLength=0;notesBox.Dock=DockStyle.Fill;notesPanel.Controls.Add(notesBox,0,2);
        Button clearNotes=NewButton("ClearWeightNotes","清除记录");clearNotes.AutoSize=false;clearNotes.Size=new Size(160,42);clearNotes.MaximumSize=new Size(0,42);clearNotes.MinimumSize=new Size(85,36);clearNotes.Margin=new Padding(3);clearNotes.Dock=DockStyle.Fill;notesPanel.Controls.Add(clearNotes,0,3);

        // Capping the width of these auto-sized controls at the form's client width makes long
        // text wrap instead of widening the form. The floor of 100 keeps them usable at very small
        // sizes.
        form.SizeChanged += delegate{int fieldWidth=Math.Max(100,form.ClientSize.Width-6);actions.MaximumSize=new Size(fieldWidth,0);errorLabel.MaximumSize=new Size(fieldWidth,0);help.MaximumSize=new Size(fieldWidth,0);details.MaximumSize=new Size(fieldWidth,0);};
        calculate.Click += delegate { CalculateFromInputs(); };
        appendButton.Click += delegate { AppendResultToNotes(); };
        clearNotes.Click += delegate { ClearNotes(); };
        kindBox.SelectedIndexChanged += delegate { UpdateDimensionLabels(); };
        // Any edit to an input clears the stored result, so a record can only be appended straight
        // after calculating the current values.
        densityBox.TextChanged += delegate{InvalidateResult();}; lengthBox.TextChanged += delegate{InvalidateResult();}; quantityBox.TextChanged += delegate{InvalidateResult();};
        for (int i=0;i<4;i++) dimensionBoxes[i].TextChanged += delegate{InvalidateResult();};
        // Set last, after every handler is attached, so SelectedIndexChanged runs
        // UpdateDimensionLabels and hides the unused dimension inputs for the first kind.
        kindBox.SelectedIndex = 0;
    }

    private static TextBox NewInput(string name, string text)
    { return new TextBox { Name = name, Text = text, Dock = DockStyle.Fill }; }
    private static Button NewButton(string name, string text)
    { Button button = new SteelButton(); button.Name = name; button.Text = text; button.AutoSize = true; button.Padding=new Padding(10,4,10,4); button.AccessibleName = text; button.MinimumSize = new Size(85, 36); return button; }
    private static Label NewTextLabel(string text)
    { return new Label { Text = text, AutoSize = true, Dock=DockStyle.Fill, Margin=new Padding(3,5,3,5) }; }
    /// <summary>
    /// Adds AutoSize rows until the requested row exists, then places the label at column and the
    /// input at column + 1. The input's accessible name becomes the label text. The label is
    /// returned so callers can retitle it later.
    /// </summary>
    private static Label AddField(TableLayoutPanel table, string text, Control input, int row, int column)
    {
        while (table.RowCount <= row) { table.RowCount++; table.RowStyles.Add(new RowStyle(SizeType.AutoSize));} Label label=NewTextLabel(text);label.Anchor=AnchorStyles.Left;input.AccessibleName=text;input.Margin=new Padding(3,3,8,3);table.Controls.Add(label, column, row);table.Controls.Add(input, column+1, row);return label;
    }
    /// <summary>
    /// Appends a new AutoSize row and spans the control across every column.
    /// </summary>
    private static void AddWideRow(TableLayoutPanel table, Control control)
    { int row=table.RowCount++;table.RowStyles.Add(new RowStyle(SizeType.AutoSize));table.Controls.Add(control,0,row);table.SetColumnSpan(control,table.ColumnCount);}

    /// <summary>
    /// The array length sets how many dimension inputs are shown, read and validated. Calculate
    /// reads them by position, so this order is the order of dimensions[0..3].
    /// </summary>
    private static string[] GetDimensionLabels(SteelKind kind)
    {
        switch (kind)
        {
            case SteelKind.RoundTube: return new[] { "外径 D（mm）", "壁厚 t（mm）" };
            case SteelKind.RectangularTube: return new[] { "外宽 B（mm）", "外高 H（mm）", "壁厚 t（mm）" };
            case SteelKind.RoundBar: return new[] { "直径 D（mm）" };
            case SteelKind.SquareBar: return new[] { "边长 a（mm）" };
            case SteelKind.HexagonalBar: return new[] { "对边距离 s（mm）" };
            case SteelKind.Plate: return new[] { "宽度 B（mm）", "厚度 t（mm）" };
            case SteelKind.Angle: return new[] { "肢宽 a（mm）", "肢宽 b（mm）", "厚度 t（mm）" };
            case SteelKind.HBeam: case SteelKind.Channel: return new[] { "总高 H（mm）", "翼缘总宽 B（mm）", "腹板厚 tw（mm）", "翼缘厚 tf（mm）" };
            case SteelKind.CrossSection: return new[] { "截面积（mm²）" };
            case SteelKind.Volume: return new[] { "单件体积（m³）" };
            case SteelKind.KnownMetreWeight: return new[] { "已知米重（kg/m）" };
            default: throw new ArgumentOutOfRangeException("kind", "不支持的钢材类别。");
        }
    }
    private void UpdateDimensionLabels()
    {
        // The cast relies on the combo items matching the enum order.
        string[] labels = GetDimensionLabels((SteelKind)kindBox.SelectedIndex);
        // Layout is suspended so the visibility and row-height changes are applied in one pass.
        TableLayoutPanel table = (TableLayoutPanel)dimensionBoxes[0].Parent;table.SuspendLayout();
        for (int i = 0; i < dimensionBoxes.Length; i++)
        {
            bool visible = i < labels.Length;dimensionLabels[i].Text = visible ? labels[i] : ""; dimensionBoxes[i].AccessibleName = visible ? labels[i] : "未使用尺寸";dimensionLabels[i].Visible=visible;dimensionBoxes[i].Visible=visible;dimensionBoxes[i].Enabled=visible; 
        }
        // Rows hold the dimension pairs (0,1) and (2,3), and a row collapses only when its first
        // index is unused. With three labels both rows stay and only the fourth box is hidden;
        // with one label the second row collapses.
        for(int pair=0;pair<dimensionBoxes.Length;pair+=2){RowStyle row=table.RowStyles[table.GetRow(dimensionBoxes[pair])];row.SizeType=pair<labels.Length?SizeType.AutoSize:SizeType.Absolute;row.Height=0;}
        table.ResumeLayout(true);
        // Changing the kind makes any earlier result stale.
        InvalidateResult();
    }

    /// <summary>
    /// Resets the display to its pending state. It runs at the start of every calculation, so a
    /// failed attempt leaves no old figures visible.
    /// </summary>
    private void InvalidateResult()
    {
        lastResult = null;lastRecord = null;appendButton.Enabled = false;ShowResult(null);errorLabel.Text="";
    }

    private static double ReadNumber(TextBox box, string label)
    {
        // The current culture is tried first, with the invariant culture as a fallback. Blank or
        // unparsable text throws an ArgumentException whose message CalculateFromInputs shows.
        // Texts such as NaN or infinity may parse here, but RequirePositive rejects them later.
        string raw = box.Text.Trim();double value;
        if (raw.Length == 0 || (!double.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out value) && !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value)))
            throw new ArgumentException(label + "：请输入有效数字。");
        return value;
    }

    private bool CalculateFromInputs()
    {
        InvalidateResult();
        try
        {
            SteelKind kind = (SteelKind)kindBox.SelectedIndex; string[] labels = GetDimensionLabels(kind);
            // Only as many boxes as the kind has labels are read, so stale text left in hidden
            // boxes is ignored.
            double[] dims = new double[labels.Length];for(int i=0;i<dims.Length;i++)dims[i]=ReadNumber(dimensionBoxes[i],labels[i]);
            // Text that is not an integer or lies outside int range fails here. Zero and negative
            // counts do parse and are rejected in Calculate with its range message.
            int quantity;if(!int.TryParse(quantityBox.Text.Trim(),NumberStyles.Integer,CultureInfo.CurrentCulture,out quantity))throw new ArgumentException("件数：请输入正整数，最大 1,000,000,000。");
            // Calculate's range errors are ArgumentOutOfRangeException, a subclass of
            // ArgumentException, so the catch below handles them as well.
            lastResult=Calculate(kind,dims,ReadNumber(densityBox,"密度"),ReadNumber(lengthBox,"长度"),quantity);
            // The record captures the inputs at calculation time: dimensions formatted by Format,
            // density and length as typed, then the result lines.
            ShowResult(lastResult);StringBuilder record=new StringBuilder();record.Append(kindBox.Text);for(int i=0;i<dims.Length;i++)record.Append("；").Append(labels[i]).Append("=").Append(Format(dims[i]));record.Append("；密度=").Append(densityBox.Text.Trim()).Append(" kg/m³；长度=").Append(lengthBox.Text.Trim()).Append(" m；件数=").Append(quantity.ToString(CultureInfo.CurrentCulture));record.AppendLine().Append(FormatResult(lastResult));lastRecord=record.ToString();appendButton.Enabled=true;return true;
        }
        catch (ArgumentException exception) { lastResult = null;lastRecord = null;errorLabel.Text = exception.Message;return false; }
    }

    /// <summary>
    /// A null result shows dashes and a pending title; otherwise the four figures are shown with
    /// their units.
    /// </summary>
    private void ShowResult(WeightResult result)
    {
        resultLabel.Text = result==null ? "计算结果 · 待计算" : "计算结果 · 理论估算";resultLabel.AccessibleDescription=result==null?"尚无有效结果":FormatResult(result);
        string[] names=new[]{"理论米重","单件重量","总重量","折合吨数"};
        string[] units=new[]{"kg/m","kg/件","kg","t"};
        double[] values=result==null?new[]{0d,0d,0d,0d}:new[]{result.KilogramsPerMetre,result.KilogramsPerPiece,result.TotalKilograms,result.Tonnes};
        for(int i=0;i<resultMetrics.Length;i++){resultMetrics[i].Text=names[i]+"\r\n"+(result==null?"—":Format(values[i]))+" "+units[i];resultMetrics[i].AccessibleName=names[i];}
    }

    /// <summary>
    /// Shows up to ten significant digits using the current culture's separators.
    /// </summary>
    private static string Format(double value)
    { return value.ToString("G10", CultureInfo.CurrentCulture); }

    private static string FormatResult(WeightResult result)
    { return "理论米重：" + Format(result.KilogramsPerMetre) + " kg/m    单件：" + Format(result.KilogramsPerPiece) + " kg\r\n总重量：" + Format(result.TotalKilograms) + " kg    吨：" + Format(result.Tonnes) + " t"; }

    /// <summary>
    /// Does nothing without a stored result. Otherwise it separates the record from existing notes
    /// with a blank line and appends it.
    /// </summary>
    internal void AppendResultToNotes()
    {
        if (lastResult == null || String.IsNullOrEmpty(lastRecord)) return;
        if (notesBox.TextLength>0) notesBox.AppendText(Environment.NewLine + Environment.NewLine);
        notesBox.AppendText(lastRecord);
    }

    internal void ClearNotes() { notesBox.Clear(); }

    /// <summary>
    /// Fills in a round tube of 108 × 6 mm, 6 m long, 10 pieces, and calculates it. The area is
    /// π·6·(108−6) ≈ 1922.65 mm², giving ≈15.09 kg/m, ≈90.56 kg per piece and ≈905.6 kg in total.
    /// Sample text is then added to the notes, but the record itself is not appended.
    /// </summary>
    internal void PreparePreview()
    {
        kindBox.SelectedIndex = 0;dimensionBoxes[0].Text="108";dimensionBoxes[1].Text="6";densityBox.Text="7850";lengthBox.Text="6";quantityBox.Text="10";CalculateFromInputs();if(notesBox.TextLength>0)notesBox.AppendText(Environment.NewLine);notesBox.AppendText("【合成预览数据，非实际业务记录】" + Environment.NewLine + "圆管 108 × 6 mm · 6 m × 10 件" + Environment.NewLine + "备注：此处可自由记录规格、用量与核对事项。" + Environment.NewLine + "左侧计算不会覆盖本记录；需要时点击“追加到右侧记录”。");
    }

    /// <summary>
    /// Rejects NaN, infinity, zero, negatives and values above maximum, each with an
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static void RequirePositive(double value, double maximum, string name)
    { if (Double.IsNaN(value) || Double.IsInfinity(value) || value <= 0 || value > maximum) throw new ArgumentOutOfRangeException(name, name + "必须为有限正数，且不超过 " + Format(maximum) + "。"); }

    /// <summary>
    /// Static and independent of the controls; every check throws an ArgumentException or a subtype
    /// of it.
    /// </summary>
    internal static WeightResult Calculate(SteelKind kind, double[] dimensions, double density, double length, int quantity)
    {
        string[] labels = GetDimensionLabels(kind);
        if (dimensions == null || dimensions.Length != labels.Length) throw new ArgumentException("尺寸参数个数不正确。", "dimensions");
        RequirePositive(density, 1e6, "密度（kg/m³）"); RequirePositive(length, 1e6, "单件长度（m）");
        if(quantity<=0||quantity>1000000000) throw new ArgumentOutOfRangeException("quantity","件数必须为 1 至 1,000,000,000 的整数。");
        // The dimension cap depends on the unit: 1e12 for an area in mm², 1e9 for a volume in m³
        // or a metre weight, and 1e6 for lengths in mm.
        double maxDimension=kind==SteelKind.CrossSection?MaximumWeight:(kind==SteelKind.Volume||kind==SteelKind.KnownMetreWeight?1000000000d:1000000d);
        for(int i=0;i<dimensions.Length;i++)RequirePositive(dimensions[i],maxDimension,labels[i]);
        // Unused positions default to 0, and each case below reads only the positions its kind
        // supplies.
        double outer=dimensions[0], second=dimensions.Length>1?dimensions[1]:0, third=dimensions.Length>2?dimensions[2]:0, sectionArea=0;
        switch (kind)
        {
            case SteelKind.RoundTube:
                // Wall area is π·t·(D−t), the outer circle minus the inner one; the rule 2t < D
                // keeps a hole.
                if (2*second >= outer) throw new ArgumentException("圆管必须满足 2 × 壁厚 < 外径。"); sectionArea = Math.PI*second*(outer-second); break;
            case SteelKind.RectangularTube:
                // The outer rectangle minus the inner one gives B·H − (B−2t)(H−2t) = 2t(B+H−2t).
                // For 100 × 50 × 4 that is 8·142 = 1136 mm².
                if (2*third >= Math.Min(outer,second)) throw new ArgumentException("方矩管必须满足 2 × 壁厚 < 外宽、外高。"); sectionArea = 2*third*(outer+second-2*third); break;
            case SteelKind.RoundBar: sectionArea = Math.PI*outer*outer/4; break;
            case SteelKind.SquareBar: sectionArea = outer*outer; break;
            // A regular hexagon with across-flats distance s has area √3/2·s², so s = 20 gives
            // about 346.4 mm².
            case SteelKind.HexagonalBar: sectionArea = Math.Sqrt(3)*outer*outer/2; break;
            case SteelKind.Plate:
                // Thickness equal to the width is allowed; only a greater thickness is rejected.
                if (second>outer) throw new ArgumentException("钢板/扁钢厚度不能大于宽度。"); sectionArea=outer*second; break;
            case SteelKind.Angle:
                // The two legs overlap in a t × t square, giving t(a+b−t). For 50 × 50 × 5 that is
                // 5·95 = 475 mm².
                if (third >= Math.Min(outer,second)) throw new ArgumentException("角钢厚度必须小于两肢宽。"); sectionArea=third*(outer+second-third); break;
            case SteelKind.HBeam: case SteelKind.Channel:
                // Two flanges plus the web between them, the same for H-beam and channel: 2·B·tf +
                // (H−2tf)·tw. For H 200, B 100, tw 5.5, tf 8 that is 1600 + 184·5.5 = 2612 mm².
                double flange=dimensions[3]; if (2*flange >= outer || third >= second) throw new ArgumentException("型钢必须满足 2 × 翼缘厚 < 总高，腹板厚 < 翼缘总宽。"); sectionArea=2*second*flange+(outer-2*flange)*third; break;
            case SteelKind.CrossSection: sectionArea=outer; break;
        }
        double perMetre;
        double perPiece;
        // A volume is per piece, so the metre weight is derived back: 0.01 m³ × 7850 = 78.5 kg,
        // over 6 m ≈ 13.08 kg/m. Otherwise mm² × 1e-6 gives m², and multiplying by kg/m³ gives
        // kg/m. A known metre weight is used as given.
        if(kind==SteelKind.Volume){perPiece=outer*density;perMetre=perPiece/length;}
        else{perMetre = kind==SteelKind.KnownMetreWeight?outer:sectionArea*1e-6*density;perPiece=perMetre*length;}
        double total = perPiece * quantity;
        // The derived values must also be finite, positive and no larger than MaximumWeight.
        // Products of inputs that are each within range can still exceed that cap and fail here.
        RequirePositive(perMetre,MaximumWeight,"理论米重（kg/m）"); RequirePositive(perPiece,MaximumWeight,"单件重量（kg）"); RequirePositive(total,MaximumWeight,"总重量（kg）");RequirePositive(total/1000,MaximumWeight,"总重量（t）");
        return new WeightResult(perMetre, perPiece, total);
    }
}
