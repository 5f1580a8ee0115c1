/*
 * Lets the user enter steel-section requirements as rows, turns them into paged search cursors per
 * source, and shows the deduplicated results in supplier, all-stock, comparison and per-item
 * progress grids. Search checks every row through ReadNeeds, PlanQueries pairs each need with each
 * eligible session, and StockSearchRunner feeds pages back through CommitRows into loaded, after
 * which RebuildResults refilters and replans. The busy, importing and closing flags gate every
 * change to rows or results, while binding, planBinding and filterBinding silence grid and combo
 * events during rebinds. Rows can also be replaced from an imported file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Sessions come from the caller; the constructor subscribes to each session's Changed event and
/// Dispose unsubscribes, so login changes reach LoginChanged for the control's whole life.
/// </summary>
sealed class StockSearchPanel:UserControl{
 /// <summary>
 /// Session order sets the order of cursors planned for each need, of the blocks in
 /// PlatformStatusText and of the first platform filter entries.
 /// </summary>
 readonly SearchSession[]sessions;
 /// <summary>
 /// Re-entry guard: resizing needCards and the headings raises size and layout events that reach
 /// FitInputWidth again, and the flag makes those nested calls return at once.
 /// </summary>
 bool fittingInput;
 SteelWeightCalculator weightCalculator;
 bool weightOpen;
 ProcurementResult procurement;
 /// <summary>
 /// Builds the eight-column heading strip above the need rows; AddInputColumns gives it the same
 /// column layout as a row, and SetInputColumns later stretches it to the same width as the rows.
 /// </summary>
 static TableLayoutPanel NeedColumns(){TableLayoutPanel p=new TableLayoutPanel{Anchor=AnchorStyles.Top|AnchorStyles.Left,Width=SectionNeedRow.InputWidth,ColumnCount=8,RowCount=1,Height=24,Margin=Padding.Empty};SectionNeedRow.AddInputColumns(p);return p;}
 void FitInputWidth(){
  // Returns at once after Dispose has started, so late size events do no layout work.
  if(fittingInput||closing||IsDisposed)return;
  fittingInput=true;
  try{
   // The input area follows its parent's width but never drops below SectionNeedRow.InputWidth: if
   // InputWidth were 900, a 1200-pixel parent gives 1200 and a 600-pixel parent keeps 900, leaving
   // the AutoScroll tab page to scroll sideways. With no parent yet, the default width is used.
   int available=needCards.Parent==null?SectionNeedRow.InputWidth:needCards.Parent.ClientSize.Width;
   int target=Math.Max(SectionNeedRow.InputWidth,available);
   if(target!=inputWidth){
    inputWidth=target;
    // Equal minimum and maximum widths pin the auto-sizing panel to the target width, while a
    // height of zero leaves its height unconstrained so it still grows with the rows.
    needCards.MinimumSize=needCards.MaximumSize=new Size(target,0);
    needCards.Width=target;
    SectionNeedRow.SetInputColumns(inputHeadings,target);
    inputHeadings.Width=target;
   }
   // Every row is resized on each call, even when the width is unchanged, so rows added or
   // imported since the last change pick up the current width.
   foreach(NeedRow row in needs)row.ApplyWidth(inputWidth);
  }finally{fittingInput=false;}
 }
 /// <summary>
 /// The four grids share MakeGrid's read-only setup; SetupSupplierFold and SetupInquiryPlan later
 /// switch suppliers and plans to hand-built rows, while grid and itemProgress stay bound to lists.
 /// </summary>
 readonly DataGridView suppliers=MakeGrid();
 readonly DataGridView plans=MakeGrid();
 readonly DataGridView grid=MakeGrid();
 readonly DataGridView itemProgress=MakeGrid();
 readonly TabControl pages=new TabControl{Dock=DockStyle.Fill};
 readonly TabPage needHost=new TabPage("填写规格"){AutoScroll=true,Padding=new Padding(8)};
 readonly TabPage resultPage=new TabPage("查询结果");
 readonly TableLayoutPanel needCards=new TableLayoutPanel{Anchor=AnchorStyles.Top|AnchorStyles.Left,Width=SectionNeedRow.InputWidth,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,ColumnCount=1,Margin=new Padding(0)};
 /// <summary>
 /// inputWidth is the width FitInputWidth applied last; starting at InputWidth means the first fit
 /// changes layout only when the parent is wider.
 /// </summary>
 readonly TableLayoutPanel inputHeadings=NeedColumns();int inputWidth=SectionNeedRow.InputWidth;
 sealed class NeedRow:SectionNeedRow{public NeedRow(){}}
 /// <summary>
 /// needs mirrors the rows of needCards in display order; AddNeed, RemoveNeed and ResetImportedRows
 /// keep list position, table row and RowStyles entry equal, and RowHeightChanged handlers look
 /// their index up here.
 /// </summary>
 readonly List<NeedRow>needs=new List<NeedRow>();
 readonly Label countLabel=new Label{AutoSize=true,Anchor=AnchorStyles.Left,ForeColor=SteelTheme.Muted};
 /// <summary>
 /// Tab order matters: index 0 is the supplier summary, 1 the comparison plan, 2 all stock and 3
 /// item progress, and UpdateLocalSearchLayout, SetupInquiryPlan and the plan handlers refer to
 /// these indexes.
 /// </summary>
 readonly TabControl results=new SteelResultPages{Dock=DockStyle.Fill};
 readonly List<Button>resultNavigation=new List<Button>();
 /// <summary>
 /// Hosts the result tabs and, once created, the weight calculator; ShowWeightCalculator switches
 /// which of the two is visible.
 /// </summary>
 readonly Panel resultContent=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty};
 readonly Button weightButton=new SteelButton{Name="OpenWeightCalculator",Tag="primary",Text="重量计算",AccessibleName="钢材重量计算与记录",Dock=DockStyle.Fill,Margin=new Padding(2),TabIndex=6};
 readonly Button search=new SteelButton{Text="一键查询",Tag="primary",AutoSize=true};readonly Button next=new SteelButton{Text="继续未完成查询",AutoSize=true};readonly Button stop=new SteelButton{Text="取消本次",AutoSize=true,Enabled=false};
 readonly Button add=new SteelButton{Text="添加规格",AutoSize=true},reduce=new SteelButton{Text="减少规格",AutoSize=true},clear=new SteelButton{Text="清空输入",AutoSize=true};
 readonly Label sources=new Label{AutoSize=true,Anchor=AnchorStyles.Left,Margin=new Padding(4,0,4,0),ForeColor=SteelTheme.Muted};
 readonly Label status=new Label{AutoSize=true,ForeColor=SteelTheme.Muted},summary=new Label{AutoSize=true,ForeColor=SteelTheme.Accent};
 readonly ProgressBar queryProgress=new ProgressBar{Dock=DockStyle.Fill,Margin=Padding.Empty,Height=8,Style=ProgressBarStyle.Blocks,Maximum=100,AccessibleName="查询进度"};
 readonly Label progressText=new Label{Dock=DockStyle.Fill,AutoEllipsis=true,ForeColor=SteelTheme.Accent,Text="等待查询"};
 /// <summary>
 /// Cancelled in Dispose; every query round and import round is a linked token source, so closing
 /// the control cancels whatever is running.
 /// </summary>
 readonly CancellationTokenSource lifetime=new CancellationTokenSource();
 /// <summary>
 /// One cursor per need, session and search direction; each carries paging state, counts and
 /// errors, which AllComplete, the Continue button and the progress views read.
 /// </summary>
 readonly List<StockSearchCursor>cursors=new List<StockSearchCursor>();
 /// <summary>
 /// loaded keeps each distinct stock row once, and loadedKeys holds StockFold.ExactKey of every row
 /// in loaded; code that removes rows from loaded must rebuild loadedKeys, as RemoveInvalidSources
 /// does, or later pages carrying those keys would be dropped by CommitRows.
 /// </summary>
 readonly List<StockRow>loaded=new List<StockRow>();
 readonly HashSet<string>loadedKeys=new HashSet<string>(StringComparer.Ordinal);
 /// <summary>
 /// Distinct messages about anything incomplete; AllComplete is false while this list holds any
 /// entry, so one warning switches missing-spec wording to pending.
 /// </summary>
 readonly List<string>warnings=new List<string>();
 sealed class ItemProgressView{internal StockSearchCursor Cursor;internal string UnsupportedLabel;internal string UnsupportedSource;internal string UnsupportedReason;
  /// <summary>
  /// With a cursor, the label is the need label, plus the searched direction when a request query
  /// was cloned, plus the replacement product name when a fallback query exists.
  /// </summary>
  public string 规格=>Cursor!=null?Cursor.Need.Label+(Cursor.RequestQuery==null?"":" · 方向 "+Cursor.Query.FullSpec)+(Cursor.FallbackQuery==null?"":" · 名称改用「"+Cursor.FallbackQuery.Product+"」"):UnsupportedLabel;
  public string 来源=>Cursor!=null?Cursor.Session.Title:UnsupportedSource;
  public string 状态=>Cursor!=null?Cursor.ProgressStatus:"未查询（不支持）";
  public int 已加载页=>Cursor!=null?Cursor.Page:0;
  /// <summary>
  /// Counts drop to zero once a cursor is invalid, since its rows have been removed from loaded;
  /// the filtered count is the difference, so 40 returned and 31 matched shows 9 filtered.
  /// </summary>
  public int 已解析返回条数=>Cursor==null||!Cursor.Valid?0:Cursor.Returned;
  public int 实际匹配条数=>Cursor==null||!Cursor.Valid?0:Cursor.Matched;
  public int 已过滤条数=>Cursor==null||!Cursor.Valid?0:Cursor.Returned-Cursor.Matched;
  /// <summary>
  /// Reasons are sorted by key with ordinal comparison so the text stays stable between refreshes;
  /// each entry is the key and its count, joined by the Chinese semicolon.
  /// </summary>
  public string 过滤说明=>Cursor==null?"未请求，不代表无货":!Cursor.Valid?"来源失效":Cursor.FilteredReasons.Count==0?"无":string.Join("；",Cursor.FilteredReasons.OrderBy(x=>x.Key,StringComparer.Ordinal).Select(x=>x.Key+" "+x.Value+"条").ToArray());
  public string 原因=>Cursor!=null?(Cursor.Error??Cursor.FriendlyReason):UnsupportedReason;
 }
 /// <summary>
 /// Need and source pairs that got no cursor; they follow the cursors in the progress grid, and
 /// Search also turns each one into a warning.
 /// </summary>
 readonly List<ItemProgressView>unsupported=new List<ItemProgressView>();
 /// <summary>
 /// Runs every 30 seconds once an InquiryStore exists; each tick purges expired inquiry records and
 /// refreshes marks only when something was removed.
 /// </summary>
 readonly System.Windows.Forms.Timer expiry=new System.Windows.Forms.Timer{Interval=30000};
/// <summary>
/// Needs behind the results now shown; SelectedNeed maps needFilter index n to active[n-1] because
/// index 0 is the all-specs entry.
/// </summary>
List<ProcurementNeed>active=new List<ProcurementNeed>();
 readonly Button importImage=new SteelButton{Name="ImportSpecImage",Text="导入图片",AutoSize=true},importFile=new SteelButton{Name="ImportSpecFile",Text="导入文件",AutoSize=true},
  cancelImport=new SteelButton{Name="CancelSpecImport",Text="取消导入",AutoSize=true,Enabled=false,Visible=false};
 readonly Label importHint=new Label{Name="ImportSpecHint",AutoSize=true,ForeColor=SteelTheme.Muted,Text="本地识别 · 导入后请逐项核对，再手动查询（最多200条，保留重复）"};
 /// <summary>
 /// ReadImportFile can be swapped for another reader, and LastImportTask holds the task of the
 /// latest import click so callers can await it; it starts as a completed task.
 /// </summary>
 internal Func<string,CancellationToken,List<ImportedSteelSpec>>ReadImportFile=SteelSpecImporter.Read;internal Task LastImportTask=Task.FromResult(0);
 /// <summary>
 /// Ids of comparison batches shown expanded; BindPlan drops ids of batches no longer in the store.
 /// </summary>
 readonly HashSet<string>expandedBatches=new HashSet<string>();
 readonly Label planCount=new Label{AutoSize=true,Margin=new Padding(8,12,0,0)};
 readonly Label targetLabel=new Label{Dock=DockStyle.Fill,AutoEllipsis=true,TextAlign=ContentAlignment.MiddleLeft,ForeColor=SteelTheme.Accent};
 readonly ComboBox needFilter=new ComboBox{Name="NeedResultFilter",Dock=DockStyle.Fill,Margin=new Padding(2,7,2,3),TabIndex=4,DropDownStyle=ComboBoxStyle.DropDownList,AccessibleName="规格选择",MinimumSize=Size.Empty,DropDownWidth=98};
 readonly ComboBox platformFilter=new ComboBox{Name="PlatformResultFilter",Dock=DockStyle.Fill,Margin=new Padding(2,7,2,3),TabIndex=5,DropDownStyle=ComboBoxStyle.DropDownList,AccessibleName="平台选择",MinimumSize=Size.Empty,DropDownWidth=98};
 readonly TextBox localSearch=new TextBox{Name="LocalResultSearch",AccessibleName="搜索已加载货源",MaxLength=300};
 readonly Button applyLocalSearch=new SteelButton{Name="ApplyLocalSearch",Text="搜索",Dock=DockStyle.Fill,Margin=new Padding(2)},showAllLocal=new SteelButton{Name="ShowAllLocalResults",Text="显示全部",Dock=DockStyle.Fill,Margin=new Padding(2)};
 /// <summary>
 /// The search text in force; it changes only through the search and show-all buttons, so typing in
 /// localSearch alone does not refilter.
 /// </summary>
 string appliedLocalSearch="";
 /// <summary>
 /// Both sets are keyed by merchant name with ordinal comparison; a merchant joins visitedSuppliers
 /// the first time it is expanded and keeps its other header colour until ResetSupplierFold.
 /// </summary>
 readonly HashSet<string>expandedSuppliers=new HashSet<string>(StringComparer.Ordinal);readonly HashSet<string>visitedSuppliers=new HashSet<string>(StringComparer.Ordinal);
 /// <summary>
 /// busy covers a running query, importing a running import, and closing everything after Dispose
 /// begins; binding is set while RebuildResults swaps data sources; resumable is true only when the
 /// last round ended by cancellation; round is the running query's token source.
 /// </summary>
 InquiryStore inquiries;CancellationTokenSource round;bool busy;bool closing;bool binding;bool resumable;NeedRow firstInputError;bool fittingStockColumns;bool importing;CancellationTokenSource importRound;
 /// <summary>
 /// When set, SelectImportFile and ConfirmImportReplacement replace the file dialog and the replace
 /// prompt. planBinding and filterBinding silence grid and combo events during rebinding, and
 /// targetBatch is the batch new comparison entries go into, null letting the store choose.
 /// </summary>
 internal Func<bool,string>SelectImportFile;internal Func<int,bool>ConfirmImportReplacement;InquiryPlanStore inquiryPlan;bool planBinding;bool filterBinding;string targetBatch;Func<string,bool>confirmPlanRemoval;
 /// <summary>
 /// Builds the input tab: a six-row editor whose first row is the seven-column tool strip (query,
 /// add, reduce and clear, with SetupSpecImport placing the three import buttons in columns 4 to
 /// 6), then the import hint row, guide, source line, headings and need rows.
 /// </summary>
 internal StockSearchPanel(SearchSession[]sites){sessions=sites;Dock=DockStyle.Fill;BackColor=Color.White;Font=new Font("Microsoft YaHei UI",9.5f);search.Font=new Font("Microsoft YaHei UI",10f,FontStyle.Bold);search.MinimumSize=new Size(145,38);search.Margin=new Padding(0,2,12,2);foreach(Button b in new[]{add,reduce,clear}){b.Margin=new Padding(2,3,4,3);b.MinimumSize=new Size(100,36);}summary.Font=new Font(Font,FontStyle.Bold);pages.TabPages.Add(needHost);pages.TabPages.Add(resultPage);var editor=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,ColumnCount=1,RowCount=6,Margin=new Padding(0)};editor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));editor.RowStyles.Add(new RowStyle(SizeType.Absolute,44));for(int i=1;i<6;i++)editor.RowStyles.Add(new RowStyle(SizeType.AutoSize));var tools=new TableLayoutPanel{Dock=DockStyle.Fill,Name="SpecInputTools",ColumnCount=7,RowCount=1,Margin=new Padding(0)};foreach(int w in new[]{156,110,110,110,110,110,110})tools.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,w));tools.Controls.Add(search,0,0);tools.Controls.Add(add,1,0);tools.Controls.Add(reduce,2,0);tools.Controls.Add(clear,3,0);editor.Controls.Add(tools,0,0);SetupSpecImport(editor,tools);var inputGuide=new Label{Name="SpecInputGuide",Text="品名可输入或从目录选择，留空不限。规格单位毫米；大邱庄保留全部尺寸及原方向，其他来源仅查已适配品类。",AutoSize=true,Anchor=AnchorStyles.Left,Margin=new Padding(4,0,4,0),ForeColor=SteelTheme.Muted};
  editor.Controls.Add(inputGuide,0,2);
  // Caps the wrapping labels at the editor width less 12 pixels, never below 200, so AutoSize
  // labels wrap instead of widening the editor, then refits the input width.
  editor.SizeChanged+=delegate{int available=Math.Max(200,editor.ClientSize.Width-12);inputGuide.MaximumSize=sources.MaximumSize=new Size(available,0);FitInputWidth();};
  // Ten empty rows are created at start; AddNeed skips focusing them because the form is not
  // visible yet.
  editor.Controls.Add(sources,0,3);int x=0;foreach(string t in new[]{"序号","品名/可输入","规格（完整或部分）","材质","产地","公司","校对","操作"})inputHeadings.Controls.Add(new Label{Text=t,AutoSize=true,Anchor=AnchorStyles.Left,ForeColor=SteelTheme.Muted,Margin=new Padding(4,0,0,0)},x++,0);editor.Controls.Add(inputHeadings,0,4);needCards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));editor.Controls.Add(needCards,0,5);needHost.Controls.Add(editor);for(int i=0;i<10;i++)AddNeed();FitInputWidth();
  // Result tab layout: a 44-pixel action bar, a 30-pixel progress strip, the result area taking
  // the rest and an auto-sized status footer.
  var queryPage=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4,Margin=new Padding(0)};queryPage.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));queryPage.RowStyles.Add(new RowStyle(SizeType.Absolute,44));queryPage.RowStyles.Add(new RowStyle(SizeType.Absolute,30));queryPage.RowStyles.Add(new RowStyle(SizeType.Percent,100));queryPage.RowStyles.Add(new RowStyle(SizeType.AutoSize));
  var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false,AutoScroll=false,Margin=Padding.Empty};var back=new SteelButton{Text="返回填写规格",AutoSize=true};actions.Controls.Add(back);actions.Controls.Add(next);actions.Controls.Add(stop);var platformStatus=new SteelButton{Text="平台查询状态",AutoSize=true};platformStatus.Click+=delegate{MessageBox.Show(this,PlatformStatusText(),"各平台查询状态（失败不代表无货）",MessageBoxButtons.OK,MessageBoxIcon.Information);};actions.Controls.Add(platformStatus);
  foreach(Button b in actions.Controls)b.Margin=new Padding(2,1,4,1);back.Click+=delegate{pages.SelectedTab=needHost;};queryPage.Controls.Add(actions,0,0);
  // SetupInquiryPlan runs after the four result tabs exist because it adds its toolbar to
  // TabPages[1].
  results.TabPages.Add(new TabPage("按商家汇总"){Controls={suppliers}});results.TabPages.Add(new TabPage("对比结果"){Controls={plans}});results.TabPages.Add(new TabPage("全部货源"){Controls={grid}});results.TabPages.Add(new TabPage("逐项进度"){Controls={itemProgress}});SetupInquiryPlan(actions);SetupSupplierFold();
  var progressPanel=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,Padding=new Padding(8,0,8,2),Margin=Padding.Empty};
  progressPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
  progressPanel.RowStyles.Add(new RowStyle(SizeType.Percent,100));progressPanel.RowStyles.Add(new RowStyle(SizeType.Absolute,8));
  progressPanel.Controls.Add(progressText,0,0);progressPanel.Controls.Add(queryProgress,0,1);
  queryPage.Controls.Add(progressPanel,0,1);
  var resultPanel=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Margin=Padding.Empty};
  resultPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));resultPanel.RowStyles.Add(new RowStyle(SizeType.Absolute,80));resultPanel.RowStyles.Add(new RowStyle(SizeType.Absolute,24));resultPanel.RowStyles.Add(new RowStyle(SizeType.Percent,100));
  var navigation=new TableLayoutPanel{Name="ResultNavigation",Dock=DockStyle.Fill,ColumnCount=10,RowCount=2,Margin=Padding.Empty};
  navigation.RowStyles.Add(new RowStyle(SizeType.Absolute,40));navigation.RowStyles.Add(new RowStyle(SizeType.Absolute,40));
  // One button per result tab. index copies the loop variable because a for-loop variable is
  // shared by every closure; capturing columnNumber directly would make every button select index
  // 4.
  for(int columnNumber=0;columnNumber<4;columnNumber++){
   navigation.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,102));
   int index=columnNumber;var navigationButton=new SteelButton{Text=results.TabPages[columnNumber].Text,AccessibleName=results.TabPages[columnNumber].Text,Dock=DockStyle.Fill,Margin=new Padding(2),TabIndex=columnNumber};
   navigationButton.Click+=delegate{ShowWeightCalculator(false);results.SelectedIndex=index;};resultNavigation.Add(navigationButton);navigation.Controls.Add(navigationButton,columnNumber,0);
  }
  // Columns 4 to 8 of the first navigation row hold the spec filter, platform filter and weight
  // button; the final percentage column absorbs spare width.
  navigation.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,76));navigation.Controls.Add(new Label{Text="规格选择：",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleRight,Margin=Padding.Empty},4,0);navigation.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,102));navigation.Controls.Add(needFilter,5,0);navigation.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,56));navigation.Controls.Add(new Label{Text="平台：",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleRight,Margin=Padding.Empty},6,0);navigation.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,102));navigation.Controls.Add(platformFilter,7,0);navigation.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,90));navigation.Controls.Add(weightButton,8,0);navigation.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));weightButton.Click+=delegate{ShowWeightCalculator(!weightOpen);};
  // The local search row spans all ten columns of the second navigation row;
  // UpdateLocalSearchLayout shows or hides it and resizes the navigation area whenever the result
  // tab changes.
  var localSearchRow=new TableLayoutPanel{Name="LocalSearchTools",Dock=DockStyle.Fill,ColumnCount=4,RowCount=1,Margin=Padding.Empty};localSearchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,86));localSearchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));localSearchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,94));localSearchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,112));localSearchRow.Controls.Add(new Label{Text="本地搜索：",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleRight},0,0);localSearchRow.Controls.Add(new RoundedInputPanel(localSearch){Dock=DockStyle.Fill,Margin=new Padding(2,4,6,4)},1,0);localSearchRow.Controls.Add(applyLocalSearch,2,0);localSearchRow.Controls.Add(showAllLocal,3,0);navigation.Controls.Add(localSearchRow,0,1);navigation.SetColumnSpan(localSearchRow,10);resultPanel.Controls.Add(navigation,0,0);resultPanel.Controls.Add(targetLabel,0,1);resultContent.Controls.Add(results);results.SelectedIndexChanged+=delegate{UpdateLocalSearchLayout();UpdateResultNavigation();};resultPanel.Controls.Add(resultContent,0,2);
  queryPage.Controls.Add(resultPanel,0,2);
  var footer=new TableLayoutPanel{Name="ResultStatusArea",Dock=DockStyle.Fill,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,AutoScroll=false,ColumnCount=1,RowCount=2,Margin=Padding.Empty,Padding=new Padding(8,2,8,2)};
  footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
  footer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
  footer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
  summary.Margin=status.Margin=Padding.Empty;
  summary.Anchor=status.Anchor=AnchorStyles.Top|AnchorStyles.Left;
  footer.Controls.Add(summary,0,0);
  footer.Controls.Add(status,0,1);
  queryPage.Controls.Add(footer,0,3);
  // Caps summary and status to the footer width so they wrap; the limit is assigned only when it
  // changes, since each assignment can resize the auto-sized footer and raise SizeChanged again.
  resultPage.Controls.Add(queryPage);Controls.Add(pages);footer.SizeChanged+=delegate{int width=Math.Max(200,footer.ClientSize.Width-footer.Padding.Horizontal);Size limit=new Size(width,0);if(summary.MaximumSize!=limit)summary.MaximumSize=status.MaximumSize=limit;};
  summary.Text="点击公司展开同列表货源，再逐条加入对比；再次点击收起。采集快照不保证当前库存。";status.Text="填写规格即可查询大邱庄公开货源；另两站需先登录账号。";
  // Reduce removes only an empty last row and leaves filled rows to their own delete button. Stop
  // cancels the round and disables itself; rows already committed stay. Column fitting for the
  // plan and all-stock grids is repeated on show, resize, layout and vertical scroll because it
  // measures only rows on screen.
  add.Click+=delegate{AddNeed();};reduce.Click+=delegate{if(busy||importing||closing)return;if(needs.Count==1){status.Text="至少保留1项规格。";sources.Text=status.Text;return;}if(!needs[needs.Count-1].Empty){status.Text="最后一项已有内容，请使用该行的删除按钮明确删除。";sources.Text=status.Text;return;}RemoveNeed(needs[needs.Count-1]);};clear.Click+=delegate{ClearNeeds();};search.Click+=async delegate{await Search(false);};next.Click+=async delegate{await Search(true);};stop.Click+=delegate{if(round!=null){round.Cancel();stop.Enabled=false;status.Text="正在取消；已成功加载的页面保留，本轮未完成。";}};foreach(DataGridView view in new[]{suppliers,plans,grid}){view.DataBindingComplete+=delegate{ConfigureColumns(view);};if(view!=suppliers){view.VisibleChanged+=delegate{if(view.Visible)FitVisibleStockColumns(view);};view.SizeChanged+=delegate{FitVisibleStockColumns(view);};view.Layout+=delegate{FitVisibleStockColumns(view);};view.Scroll+=delegate(object sender,ScrollEventArgs e){if(e.ScrollOrientation==ScrollOrientation.VerticalScroll)FitVisibleStockColumns(view);};}}
  // A purge failure stops the timer, so the same error is reported once instead of every 30
  // seconds.
  expiry.Tick+=delegate{try{if(inquiries!=null&&inquiries.PurgeExpired())RefreshInquiries();}catch(Exception ex){expiry.Stop();status.Text="询价记录清理失败："+ex.Message;}};
  foreach(SearchSession s in sessions)s.Changed+=LoginChanged;
  // LoginChanged runs once here to fill the source line and set button states before any session
  // event arrives.
  LoginChanged();SteelTheme.Apply(this);UpdateResultNavigation();
 }
 /// <summary>
 /// Tag for the delete-whole-batch row; header rows and add-stock rows both carry the InquiryBatch
 /// itself, so a separate type tells this row apart.
 /// </summary>
 sealed class DeleteBatchAction{internal InquiryBatch Batch;}
 /// <summary>
 /// The calculator is created on first show and afterwards only hidden and shown; while it is
 /// visible the result tabs are hidden and the local search row is collapsed.
 /// </summary>
 void ShowWeightCalculator(bool show){
  if(show&&weightCalculator==null){weightCalculator=new SteelWeightCalculator();resultContent.Controls.Add(weightCalculator);SteelTheme.Apply(weightCalculator);}
  if(weightCalculator!=null){weightCalculator.Visible=show;if(show)weightCalculator.BringToFront();}
  weightOpen=show;
  results.Visible=!show;
  weightButton.Text=show?"返回货源":"重量计算";
  UpdateLocalSearchLayout();UpdateResultNavigation();
 }
 void UpdateLocalSearchLayout(){
  // Returns quietly until the navigation panel exists. Local search is offered only on tabs 0 and
  // 2, the two lists VisibleStock filters, and the navigation's row in its parent grows from 40 to
  // 80 pixels to fit the second row.
  TableLayoutPanel navigation=this.Controls.Find("ResultNavigation",true).OfType<TableLayoutPanel>().FirstOrDefault();if(navigation==null)return;
  bool localPage=!weightOpen&&(results.SelectedIndex==0||results.SelectedIndex==2);
  navigation.Controls.Find("LocalSearchTools",false)[0].Visible=localPage;
  ((TableLayoutPanel)navigation.Parent).RowStyles[0].Height=localPage?80:40;
 }
 void UpdateResultNavigation(){
  // The weight button keeps the primary look in every state; a tab button is highlighted only when
  // its tab is selected and the calculator is closed.
  weightButton.Tag="primary";weightButton.BackColor=SteelTheme.Accent;weightButton.ForeColor=Color.White;weightButton.UseVisualStyleBackColor=false;weightButton.Invalidate();needFilter.MinimumSize=platformFilter.MinimumSize=Size.Empty;
  for(int i=0;i<resultNavigation.Count;i++){
   Button b=resultNavigation[i];bool selected=!weightOpen&&results.SelectedIndex==i;
   b.Tag=selected?"primary":null;b.BackColor=selected?SteelTheme.Accent:Color.White;b.ForeColor=selected?Color.White:SteelTheme.Ink;b.AccessibleDescription=selected?"当前结果页":"切换结果页";b.Invalidate();
  }
 }
 /// <summary>
 /// Offline-only demo: fills the first three input rows and three synthetic stock rows, then runs
 /// the same RebuildResults path as a real query. It needs at least three input rows, which
 /// ClearNeeds keeps.
 /// </summary>
 internal void PreparePreview(bool showResults){if(!SteelTheme.OfflinePreview)throw new InvalidOperationException("仅离线预览可填充演示数据。");ClearNeeds();string[]sizes={"108","159","219"};for(int i=0;i<3;i++){needs[i].Product.Text="无缝钢管";needs[i].Spec.Text=sizes[i]+"×6";needs[i].Material.Text="20#";needs[i].Origin.Text="山东";}ResetSupplierFold();active=ReadNeeds();NewQueryPlanTarget();loaded.Clear();for(int i=0;i<3;i++)loaded.Add(new StockRow{来源=i==0?"我的钢管":i==1?"大邱庄现货网":"聊城钢管现货网",类型="现",品种="无缝钢管",规格=sizes[i]+"×6",材质="20#",产地="山东",商家=i<2?"演示商家甲（合成数据）":"演示商家乙（合成数据）",数量="待确认",价格="电话询价",电话="演示号码",更新时间="离线示例"});RebuildResults(true);sources.Text="离线设计预览 · 合成示例，不连接网站";status.Text="离线合成示例 · 仅展示商家覆盖与手动对比结果布局，不代表真实库存。";pages.SelectedTab=showResults?resultPage:needHost;search.Enabled=true;}
 /// <summary>
 /// Grows the input to ten rows and fills eight with sample category texts, the last with an empty
 /// product; invalid puts the "DN100" and "100×5" texts into the first two specs, and expanded
 /// opens the first row's review panel.
 /// </summary>
 internal void PrepareCategoryPreview(bool expanded,bool invalid){if(!SteelTheme.OfflinePreview)throw new InvalidOperationException("仅离线预览。");ClearNeeds();while(needs.Count<10)AddNeed();string[]products={"无缝钢管","方管","圆钢","H型钢","角钢","槽钢","工字钢",""};string[]specs={"108 X 6.0","100×50×5","Φ25","H200×200×8×12","L50×5","20a","25b","108×6"};for(int i=0;i<products.Length;i++){needs[i].Product.Text=products[i];needs[i].Spec.Text=specs[i];needs[i].Material.Text="Q355";needs[i].Origin.Text="山东";}if(invalid){needs[0].Spec.Text="DN100";needs[1].Spec.Text="100×5";}if(expanded)needs[0].ToggleReview();pages.SelectedTab=needHost;sources.Text="离线合成录入 · 单规格完整/部分输入；品名自动判断已知类别，未知或留空不猜类别；大邱庄保留完整规格。";}
 /// <summary>
 /// Runs ReadNeeds and PlanQueries on the current rows without sending a request, so the progress
 /// grid shows which need and source pairs would be queried or skipped.
 /// </summary>
 internal void PrepareUnsupportedPreview(){if(!SteelTheme.OfflinePreview)throw new InvalidOperationException("仅离线预览。");active=ReadNeeds();cursors.Clear();unsupported.Clear();warnings.Clear();loaded.Clear();cursors.AddRange(PlanQueries(active,sessions,unsupported));foreach(ItemProgressView item in unsupported)AddWarning(item.原因);NewQueryPlanTarget();RebuildResults(true);pages.SelectedTab=resultPage;status.Text="离线规划预览：大邱庄保留原规格；会员站未适配逐来源列出。未发送任何请求。";}
 static DataGridView MakeGrid()=>new SteelGrid{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.DisplayedCells,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=false};
 /// <summary>
 /// Runs after every DataBindingComplete; suppliers is skipped because its rows are hand-built, and
 /// plans only needs refitting.
 /// </summary>
 void ConfigureColumns(DataGridView view){
  if(view==suppliers)return;
  if(view==plans){FitVisibleStockColumns(view);return;}
  // The button column is not part of the bound list; the Contains check keeps repeated bindings
  // from adding it again.
  if(view==grid&&!grid.Columns.Contains("AddInquiryPlan"))grid.Columns.Add(new DataGridViewButtonColumn{CellTemplate=new SteelActionCell(),Name="AddInquiryPlan",HeaderText="操作",Text="加入对比",UseColumnTextForButtonValue=true,Width=140,AutoSizeMode=DataGridViewAutoSizeColumnMode.None});
  // Display order follows the list below; order advances only for columns that exist, so absent
  // ones leave no gap. Automatic sizing is switched off for every column so FitVisibleStockColumns
  // alone sets widths.
  if(view==grid){grid.Columns["AddInquiryPlan"].DisplayIndex=0;grid.Columns["AddInquiryPlan"].Frozen=true;foreach(string hide in new[]{"标记","备注","商家网页"})if(grid.Columns.Contains(hide))grid.Columns[hide].Visible=false;int order=0;foreach(string name in new[]{"AddInquiryPlan","来源","商家","联系电话","规格","材质","产地","品种","价格","数量","类型","更新时间","仓库","标记","备注","商家网页"})if(grid.Columns.Contains(name))grid.Columns[name].DisplayIndex=order++;grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.None;foreach(DataGridViewColumn column in grid.Columns)column.AutoSizeMode=DataGridViewAutoSizeColumnMode.None;grid.DefaultCellStyle.WrapMode=DataGridViewTriState.False;grid.RowTemplate.Height=40;grid.ScrollBars=ScrollBars.Both;}
  if(view.Columns.Contains("手机"))view.Columns["手机"].Visible=false;
  // Long text columns get fixed widths and wrap: 420 pixels for 分配明细 and 220 for the others.
  foreach(string name in new[]{"已覆盖规格","缺少规格","规格产地","分配明细","未覆盖规格"}){if(view.Columns.Contains(name)){view.Columns[name].AutoSizeMode=DataGridViewAutoSizeColumnMode.None;view.Columns[name].Width=name=="分配明细"?420:220;view.Columns[name].DefaultCellStyle.WrapMode=DataGridViewTriState.True;}}
  if(view.Columns.Contains("已覆盖规格"))view.Columns["已覆盖规格"].HeaderText="有货规格";
  // Until AllComplete holds, a spec listed as missing may simply not have been reached yet, so the
  // header reads as pending rather than out of stock.
  if(view.Columns.Contains("缺少规格"))view.Columns["缺少规格"].HeaderText=AllComplete?"无货规格":"待确认规格（尚未查完）";
  if(view.Columns.Contains("未覆盖规格"))view.Columns["未覆盖规格"].HeaderText=AllComplete?"无货规格":"待确认规格（尚未查完）";
  if(view.Columns.Contains("规格产地")&&view.Columns.Contains("联系电话")){view.Columns["联系电话"].Visible=false;}
  view.AutoSizeRowsMode=DataGridViewAutoSizeRowsMode.None;
  if(view.Columns.Contains("覆盖种数"))view.Columns["覆盖种数"].Visible=false;if(view.Columns.Contains("覆盖情况"))view.Columns["覆盖情况"].HeaderText="规格数";
  if(view.Columns.Contains("简明规格")){view.Columns["简明规格"].HeaderText="有货规格";view.Columns["简明规格"].Width=480;view.Columns["简明规格"].AutoSizeMode=DataGridViewAutoSizeColumnMode.None;view.Columns["简明规格"].DefaultCellStyle.WrapMode=DataGridViewTriState.True;}
  if(view.Columns.Contains("联系电话")){view.Columns["联系电话"].MinimumWidth=180;view.Columns["联系电话"].AutoSizeMode=DataGridViewAutoSizeColumnMode.None;}
  // 标记 and 备注 are moved to the last two display positions, after the order set above.
  if(view.Columns.Contains("标记")){view.Columns["标记"].DisplayIndex=view.Columns.Count-2;view.Columns["标记"].MinimumWidth=100;}if(view.Columns.Contains("备注")){view.Columns["备注"].DisplayIndex=view.Columns.Count-1;view.Columns["备注"].MinimumWidth=220;}FitVisibleStockColumns(view);}
 /// <summary>
 /// Widens visible text columns to fit their header and the rows on screen; width starts at the
 /// column's current width, so columns here only grow. The flag stops the Layout event raised by a
 /// width change from re-entering.
 /// </summary>
 void FitVisibleStockColumns(DataGridView view){
  if(fittingStockColumns||closing||view.IsDisposed||!view.Visible||view.Columns.Count==0)return;
  fittingStockColumns=true;
  try{
   // Rows are taken as about 40 pixels high: a 400-pixel client area measures 12 rows from the
   // first displayed one, two extra covering partly visible rows.
   int first=Math.Max(0,view.FirstDisplayedScrollingRowIndex);int visibleRows=Math.Max(1,view.ClientSize.Height/40+2);
   foreach(DataGridViewColumn column in view.Columns){
    if(!column.Visible||column is DataGridViewButtonColumn)continue;
    // In the comparison grid only the spec and phone columns are fitted, and batch header and
    // action rows are skipped since their cells hold captions.
    if(view==plans&&column.Name!="规格"&&column.Name!="联系电话")continue;
    column.AutoSizeMode=DataGridViewAutoSizeColumnMode.None;
    // Header text width plus 24 pixels; cells below add their own horizontal padding plus 12.
    int width=Math.Max(column.Width,TextRenderer.MeasureText(column.HeaderText,view.ColumnHeadersDefaultCellStyle.Font??view.Font,Size.Empty,TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine).Width+24);
    for(int rowIndex=first;rowIndex<Math.Min(view.Rows.Count,first+visibleRows);rowIndex++){
     DataGridViewRow row=view.Rows[rowIndex];if(view==plans&&!(row.Tag is InquiryPlanItem))continue;DataGridViewCell cell=row.Cells[column.Index];
     width=Math.Max(width,TextRenderer.MeasureText(Convert.ToString(cell.Value),cell.InheritedStyle.Font,Size.Empty,TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine).Width+cell.InheritedStyle.Padding.Horizontal+12);
    }
    if(width!=column.Width)column.Width=width;
   }
  }finally{fittingStockColumns=false;}
 }
 /// <summary>
 /// Copies each merchant's inquiry mark and note onto every stock row in loaded and in the current
 /// plan, and onto each supplier summary, then refreshes the grids. Distinct skips rows reached
 /// through several lists.
 /// </summary>
 void RefreshInquiries(){
  if(inquiries==null||closing)return;
  IEnumerable<StockRow>all=loaded;if(procurement!=null)all=all.Concat(procurement.Suppliers.SelectMany(x=>x.Rows)).Concat(procurement.Plans.SelectMany(x=>x.Rows));
  foreach(StockRow row in all.Distinct()){InquiryRecord value=inquiries.Get(row.商家);row.标记=value!=null&&value.Quoted?"已询过价":"";row.备注=value==null?"":value.Note;}
  if(procurement!=null)foreach(SupplierCoverage supplier in procurement.Suppliers){InquiryRecord value=inquiries.Get(supplier.商家);supplier.标记=value!=null&&value.Quoted?"已询过价":"";supplier.备注=value==null?"":value.Note;}
  // A CurrencyManager refresh makes bound grids reread properties changed in place; grids without
  // a data source only repaint.
  foreach(DataGridView view in new[]{suppliers,plans,grid}){if(view.DataSource!=null&&view.BindingContext[view.DataSource]is CurrencyManager manager)manager.Refresh();view.Refresh();}
 }
 /// <summary>
 /// Rebuilds every derived view from loaded and active; refreshProgress is false for pure filter
 /// changes, which cannot alter cursor state. binding stays set while data sources are swapped so
 /// grid click handlers ignore the rows being replaced.
 /// </summary>
 void RebuildResults(bool refreshProgress=true){
  if(closing||IsDisposed)return;if(refreshProgress)RefreshItemProgress();binding=true;try{procurement=null;suppliers.DataSource=null;grid.DataSource=null;
// The platform list is refreshed before the grid is bound, so a selected platform no longer listed
// falls back to all before VisibleStock runs.
summary.Text="正在更新已加载结果……";RefreshPlatformFilters(false);grid.DataSource=loaded.Where(VisibleStock).ToList();ConfigureColumns(grid);
   // A planning failure is contained: supplier rows, fold state and plan are cleared, the
   // all-stock grid stays bound, and the error becomes a warning.
   try{
    // Plans against the rows passing the current filters. Labels are rebuilt from query fields,
    // dropping blank parts: a 方管 need with FullSpec "100×50×5", material Q355 and no product,
    // origin or company becomes "方管 100×50×5 Q355".
    if(active.Count>0){procurement=ProcurementPlanner.Build(active.Select(n=>new ProcurementNeed{Query=n.Query,Label=string.Join(" ",new[]{(n.Query.Category=="方管"?"方管 ":"")+n.Query.FullSpec,n.Query.Product,n.Query.Material,string.IsNullOrWhiteSpace(n.Query.Origin)?"":"产地："+n.Query.Origin,string.IsNullOrWhiteSpace(n.Query.Company)?"":"公司："+n.Query.Company}.Where(x=>!string.IsNullOrWhiteSpace(x)).ToArray())}).ToList(),loaded.Where(VisibleStock));}
    // Both summary headers switch between out-of-stock and pending wording by AllComplete; while
    // incomplete, each supplier's missing list is also prefixed as pending.
    BindSupplierFold();string replacement=AllComplete?"无货规格":"待确认规格（尚未查完）";if(plans.Columns.Contains("未覆盖规格"))plans.Columns["未覆盖规格"].HeaderText=replacement;if(suppliers.Columns.Contains("缺少规格"))suppliers.Columns["缺少规格"].HeaderText=replacement;if(procurement!=null&&!AllComplete)foreach(SupplierCoverage supplier in procurement.Suppliers)supplier.缺少规格="待确认（尚未查完）："+supplier.缺少规格;
    summary.Text=procurement==null?"尚未查询采购清单。":"找到 "+procurement.Suppliers.Count+" 家商家 · 仅已加载范围"+(!AllComplete?" · 尚未查完，缺项待确认":" · 无货仅指本次返回范围未匹配")+"。采集快照不保证当前库存；点击公司在同列表展开具体货源，逐条加入对比。";
   }catch(Exception ex){procurement=null;suppliers.DataSource=null;suppliers.Rows.Clear();expandedSuppliers.Clear();summary.Text="规划失败，商家覆盖和方案已清空；可查看已加载货源明细。";AddWarning("规划失败："+ex.Message);status.Text="规划失败："+ex.Message+"；旧方案已清空，不代表无货。";}
  }finally{binding=false;}
  // A failed refresh of inquiry marks becomes a warning, which also makes AllComplete false.
  try{RefreshInquiries();}catch(Exception ex){AddWarning("询价记录刷新失败："+ex.Message);}
 }
 /// <summary>
 /// Needs at least one cursor, every cursor complete and no warnings; Search adds every skipped
 /// pair as a warning, so a query with a skipped source stays marked incomplete.
 /// </summary>
 bool AllComplete=>cursors.Count>0&&cursors.All(x=>x.Complete)&&warnings.Count==0;
 /// <summary>
 /// Clearing DataSource first makes the grid regenerate columns from ItemProgressView; the three
 /// long text columns then get fixed 280-pixel wrapping widths, and rows size to their displayed
 /// cells.
 /// </summary>
 void RefreshItemProgress(){itemProgress.DataSource=null;itemProgress.DataSource=cursors.Select(x=>new ItemProgressView{Cursor=x}).Concat(unsupported).ToList();foreach(string name in new[]{"规格","原因","过滤说明"})if(itemProgress.Columns.Contains(name)){itemProgress.Columns[name].Width=280;itemProgress.Columns[name].AutoSizeMode=DataGridViewAutoSizeColumnMode.None;itemProgress.Columns[name].DefaultCellStyle.WrapMode=DataGridViewTriState.True;}itemProgress.AutoSizeRowsMode=DataGridViewAutoSizeRowsMode.DisplayedCells;}
 /// <summary>
 /// Deduplicated by exact text, so repeated errors with the same message are listed once.
 /// </summary>
 void AddWarning(string text){if(!warnings.Contains(text))warnings.Add(text);}
 /// <summary>
 /// A cursor stays valid only while its session is available and still holds the same Client
 /// instance captured at planning; a session whose Client object has been replaced invalidates
 /// every cursor planned against the old one.
 /// </summary>
 bool Valid(StockSearchCursor cursor)=>!cursor.Invalid&&cursor.Session.IsAvailable&&ReferenceEquals(cursor.Client,cursor.Session.Client);
 /// <summary>
 /// For each session, acts only the first time some of its cursors turn invalid while none is
 /// marked yet: all its cursors are marked invalid and stop paging, its rows are removed from
 /// loaded by source title, and loadedKeys is rebuilt from the rest. Returns whether any session
 /// was removed.
 /// </summary>
 bool RemoveInvalidSources(){bool removed=false;foreach(SearchSession session in cursors.Select(x=>x.Session).Distinct().ToArray()){StockSearchCursor[]owned=cursors.Where(x=>x.Session==session).ToArray();if(owned.All(x=>!x.Invalid)&&owned.Any(x=>!Valid(x))){foreach(StockSearchCursor item in owned){item.Invalid=true;item.More=false;item.FirstNext=null;}loaded.RemoveAll(x=>x.来源==session.Title);loadedKeys.Clear();foreach(StockRow row in loaded)loadedKeys.Add(StockFold.ExactKey(row));AddWarning(session.Title+"登录已切换或失效，其全部结果已移除；重新查询才能纳入此来源");removed=true;}}return removed;}
 /// <summary>
 /// Query needs every session past the version gate and at least one available session; Continue
 /// also needs a cancelled round and a valid cursor with pages left and no error. Input editing is
 /// locked during both queries and imports.
 /// </summary>
 void UpdateButtons(){if(closing||IsDisposed)return;search.Enabled=!busy&&!importing&&sessions.All(x=>x.VersionAllowed)&&Eligible(sessions).Length>0;next.Enabled=!busy&&!importing&&sessions.All(x=>x.VersionAllowed)&&resumable&&cursors.Any(x=>Valid(x)&&x.More&&x.Error==null&&x.StoppedBySource==null);stop.Visible=busy;stop.Enabled=busy&&round!=null&&!round.IsCancellationRequested;needCards.Enabled=add.Enabled=reduce.Enabled=clear.Enabled=importImage.Enabled=importFile.Enabled=!busy&&!importing;}
 /// <summary>
 /// Only cancels; the round's own finally clears state. The catch covers a round disposed between
 /// the null check and Cancel.
 /// </summary>
 internal void CancelForVersionGate(){try{if(round!=null)round.Cancel();}catch(ObjectDisposedException){}}
 /// <summary>
 /// Default texts come back only if the blocked message is still showing, so messages set since
 /// then are kept.
 /// </summary>
 internal void RefreshVersionState(){UpdateButtons();if(sessions.Any(x=>!x.VersionAllowed))sources.Text=status.Text=AppVersionGate.BlockedMessage;else if(sources.Text==AppVersionGate.BlockedMessage){status.Text="填写规格即可查询大邱庄公开货源；另两站需先登录账号。";LoginChanged();}}
 /// <summary>
 /// Off the UI thread the call is re-posted through BeginInvoke, ignoring the
 /// InvalidOperationException raised if the handle goes away first; with no handle yet the body
 /// runs directly. If a session's cursors became invalid, its results are dropped and the views
 /// rebuilt.
 /// </summary>
 void LoginChanged(){if(closing||IsDisposed)return;if(IsHandleCreated&&InvokeRequired){try{BeginInvoke(new Action(LoginChanged));}catch(InvalidOperationException){}return;}sources.Text="填写规格（毫米） · 查询来源："+(Eligible(sessions).Length==0?"尚未连接":string.Join(" / ",Eligible(sessions).Select(x=>x.Title).ToArray()));if(RemoveInvalidSources()){RebuildResults(true);ShowStatus("来源变更，查询可能不完整");}UpdateButtons();}
 internal static SearchSession[]Eligible(IEnumerable<SearchSession>sites)=>sites.Where(x=>x.IsAvailable).ToArray();
 void RenumberNeeds(){for(int i=0;i<needs.Count;i++)needs[i].Number.Text="规格 "+(i+1);countLabel.Text=needs.Count+"/200 项";}
 /// <summary>
 /// Refuses a row beyond ProcurementPlanner.MaximumNeeds. Each row gets an absolute-height RowStyle
 /// at its index, and the height handler looks the index up each time because removals shift it.
 /// Focus and scrolling happen only on a visible form, so constructor rows do not take focus.
 /// </summary>
 void AddNeed(){if(busy||importing||closing)return;if(needs.Count>=ProcurementPlanner.MaximumNeeds){status.Text="最多200项规格；超限整批不导入。";sources.Text=status.Text;return;}NeedRow card=new NeedRow();card.Delete.Click+=delegate{RemoveNeed(card);};needs.Add(card);needCards.RowCount=needs.Count;needCards.RowStyles.Add(new RowStyle(SizeType.Absolute,card.LayoutHeight));needCards.Controls.Add(card,0,needs.Count-1);RenumberNeeds();card.RowHeightChanged+=delegate{int index=needs.IndexOf(card);if(index>=0){needCards.RowStyles[index].Height=card.LayoutHeight;needCards.PerformLayout();}};card.ApplyWidth(inputWidth);needCards.PerformLayout();Form parent=FindForm();if(IsHandleCreated&&Visible&&parent!=null&&parent.Visible){needHost.ScrollControlIntoView(card);card.Spec.Focus();}}
 /// <summary>
 /// A TableLayoutPanel does not close the gap a removed control leaves, so every RowStyle and row
 /// position is rebuilt from needs; an emptied list gets one fresh row so at least one remains.
 /// </summary>
 void RemoveNeed(NeedRow card){if(busy||importing||closing||!needs.Remove(card))return;needCards.Controls.Remove(card);card.Dispose();needCards.RowStyles.Clear();needCards.RowCount=needs.Count;for(int i=0;i<needs.Count;i++){needCards.RowStyles.Add(new RowStyle(SizeType.Absolute,needs[i].LayoutHeight));needCards.SetRow(needs[i],i);}if(needs.Count==0)AddNeed();RenumberNeeds();}
 /// <summary>
 /// Values are cleared, but row count, results and cursors stay as they were.
 /// </summary>
 void ClearNeeds(){if(busy||importing||closing)return;foreach(NeedRow row in needs)row.ClearValues();status.Text="输入已清空，保留当前行数；查询结果仍为上次快照，点击一键查询以更新。";sources.Text=status.Text;}
 /// <summary>
 /// Checks the whole list and throws on the first problem, so either every filled row becomes a
 /// query or none is sent; firstInputError marks the row Search should focus when the fault belongs
 /// to a row.
 /// </summary>
 List<ProcurementNeed>ReadNeeds(){firstInputError=null;List<ProcurementNeed>result=new List<ProcurementNeed>();HashSet<string>duplicates=new HashSet<string>(StringComparer.OrdinalIgnoreCase);if(needs.Count<1||needs.Count>ProcurementPlanner.MaximumNeeds)throw new InvalidOperationException("采购清单须保留1—200项。");
  for(int index=0;index<needs.Count;index++){
   NeedRow row=needs[index];
   // Empty rows are skipped, so gaps between filled rows are allowed.
   if(row.Empty)continue;
   row.RefreshSpec();
   SteelSectionSpec spec=row.Parsed;
   // RefreshSpec reparses the text before Parsed is read; a spec that is not QueryReady aborts the
   // batch, naming the row by its position among all rows, empty ones included.
   if(!spec.QueryReady){firstInputError=row;string reason=spec.Error??"规格无效，本次未发送请求";throw new InvalidOperationException("第"+(index+1)+"项："+reason+"。整批未查询，请校对后重试。");}

   string product=row.Product.Text.Trim(),material=row.Material.Text.Trim(),origin=row.Origin.Text.Trim(),company=row.Company.Text.Trim();
   bool square=spec.Category=="方管";
   // Dimensions are filled by category: 圆管 with Values {"108","6"} gives Diameter 108 and
   // Thickness 6; 圆钢 uses only Diameter; 方管 with Values {"100","50"} gives Height 100 and Width
   // 50; other categories leave these fields empty.
   StockQuery query=new StockQuery{Category=spec.Category,Product=product,RawSpec=row.Spec.Text,NormalizedSpec=spec.Normalized,Diameter=spec.Category=="圆管"||spec.Category=="圆钢"?spec.Values[0]:"",Height=square?spec.Values[0]:"",Width=square&&spec.Values.Length>1?spec.Values[1]:"",Thickness=spec.Category=="圆管"&&spec.Values.Length>1?spec.Values[1]:"",Material=material,Origin=origin,Company=company,SpotOnly=true};
   // Validation errors are rethrown with the row number so the message points at the row;
   // firstInputError stays unset for them.
   try{query.Validate(1);}catch(Exception ex){throw new InvalidOperationException("第"+(index+1)+"项："+ex.Message);}
   // Each field is prefixed with its length so separators inside values cannot make two rows
   // collide: "a|b" then "c" gives "3:a|b|1:c", while "a" then "b|c" gives "1:a|3:b|c". Comparison
   // ignores case.
   string key=string.Join("|",new[]{query.Category,product,query.FullSpec,material,origin,company}.Select(x=>x.Length+":"+x).ToArray());
   if(!duplicates.Add(key)){firstInputError=row;throw new InvalidOperationException("第"+(index+1)+"项与前面的规格条件完全重复，请删除重复行后查询。");}
   // Labels number filled rows only, so if rows 1 and 2 are empty the third row is labelled 规格1.
   result.Add(new ProcurementNeed{Query=query,Label="规格"+(result.Count+1)+"："+(product.Length==0?"任意品种":product)+" "+query.Category+" "+query.FullSpec+" "+(material.Length==0?"任意材质":material)+(origin.Length==0?"":" 产地："+origin)+(company.Length==0?"":" 公司："+company)});
  }
  if(result.Count==0)throw new InvalidOperationException("请至少填写一项规格（完整或部分）；不能只填商家或空清单查询。");return result;
 }
 /// <summary>
 /// The page total is unknown until sites return pages, so the bar runs as a marquee until
 /// UpdateQueryProgress(true) switches it back to blocks.
 /// </summary>
 void BeginQueryDisplay(){pages.SelectedTab=resultPage;queryProgress.Value=0;queryProgress.Style=ProgressBarStyle.Marquee;queryProgress.MarqueeAnimationSpeed=30;UpdateQueryProgress(false);}
 void UpdateQueryProgress(bool finished){RefreshItemProgress();int complete=cursors.Count(x=>x.Complete);bool all=AllComplete;
// A need counts as having results when any valid cursor for it matched at least one row; with
// three needs and matches for two, the text reads 2/3. Pages are summed over all cursors, both
// directions of one need included.
int matched=active.Count(n=>cursors.Any(x=>ReferenceEquals(x.Need,n)&&Valid(x)&&x.Matched>0));string detail="有结果 "+matched+"/"+active.Count+" 项 · 全部分页完成 "+complete+"/"+cursors.Count+" 项任务 · 未支持/未登录 "+unsupported.Count+" 项 · 已加载 "+cursors.Sum(x=>x.Page)+" 页";
  // When finished, the bar shows 100 only if AllComplete and 0 otherwise, and the prefix picks
  // done, resumable or incomplete.
  if(!finished){progressText.Text="正在查询，请稍候… "+detail+"（总页数由网站逐页返回）";return;}queryProgress.MarqueeAnimationSpeed=0;queryProgress.Style=ProgressBarStyle.Blocks;queryProgress.Value=all?100:0;progressText.Text=(all?"查询完成 · ":resumable?"查询已取消，可继续 · ":"查询未完成，请查看下方提示 · ")+detail;}
 internal void PrepareProgressPreview(){if(!SteelTheme.OfflinePreview)throw new InvalidOperationException("仅离线预览。");BeginQueryDisplay();progressText.Text="正在查询，请稍候… 规格任务 1/4 · 已加载 3 页（离线合成示例）";}
 /// <summary>
 /// Builds one block per session. State is picked in order: no cursors means not queried; any
 /// error, source stop or invalid cursor means incomplete; all complete means done, noted
 /// separately when none of its rows are shown; anything else means running or cancelled.
 /// </summary>
 string PlatformStatusText(){if(active.Count==0)return "尚未执行查询。大邱庄无需账号；另两站须登录。";
  return string.Join("\r\n\r\n",sessions.Select(session=>{
var owned=cursors.Where(x=>x.Session==session).ToArray();int rows=loaded.Count(x=>x.来源==session.Title);
   string state=owned.Length==0?"未查询":owned.Any(x=>x.Error!=null||x.StoppedBySource!=null||!x.Valid)?"未完成":owned.All(x=>x.Complete)?(rows==0?"已完成，返回范围无匹配":"已完成"):"查询中或已取消";
   // Reasons come from failing cursors and from skipped pairs whose source is this session,
   // without repeats.
   string reasons=string.Join("；",owned.Where(x=>x.Error!=null||x.StoppedBySource!=null||!x.Valid).Select(x=>x.Error??x.FriendlyReason).Concat(unsupported.Where(x=>x.来源==session.Title).Select(x=>x.原因)).Distinct().ToArray());
   // Filter counts are grouped by reason and summed over the session's cursors; both directions of
   // one need may return the same listing, so raw counts can repeat.
   string filters=string.Join("；",owned.SelectMany(x=>x.FilteredReasons).GroupBy(x=>x.Key).Select(g=>g.Key+" "+g.Sum(x=>x.Value)+"条").ToArray());
   return session.Title+"："+state+" · 已展示 "+rows+" 条 · 已解析 "+owned.Sum(x=>x.Returned)+" 条 · 匹配 "+owned.Sum(x=>x.Matched)+" 条（双向原始计数可重复）"+(filters.Length==0?"":"\r\n过滤："+filters)+(reasons.Length==0?"":"\r\n原因："+reasons);
  }).ToArray());
 }
 /// <summary>
 /// more counts cursors that could continue; the middle clause picks fully paged, pages remaining
 /// or incomplete, and all warnings are appended in full.
 /// </summary>
 void ShowStatus(string prefix){int more=cursors.Count(x=>Valid(x)&&x.More&&x.Error==null&&x.StoppedBySource==null);string caution=warnings.Count>0?" 查询不完整，失败不能视为无货。"+string.Join("；",warnings.ToArray()):"";bool all=AllComplete;status.Text=prefix+"。已加载 "+loaded.Count+" 条货源"+(all?"，已取完所有返回分页。":more>0?"，仍有未完成分页。":"，查询不完整。")+"仅代表网站返回并符合条件的范围。"+caution;}
 /// <summary>
 /// Pairs every need with every selected session. A supported pair gets a cursor holding the
 /// session's current Client, which Valid later compares; an unsupported pair becomes a skipped
 /// entry for the progress grid instead of a guessed query.
 /// </summary>
 static List<StockSearchCursor>PlanQueries(IEnumerable<ProcurementNeed>needs,SearchSession[]selected,List<ItemProgressView>skipped){List<StockSearchCursor>result=new List<StockSearchCursor>();
  foreach(ProcurementNeed need in needs){
   foreach(SearchSession session in selected){
    // Sessions keyed "myssp" or "wfggw" get the extra 方管 handling below.
    bool member=session.Key=="myssp"||session.Key=="wfggw";
    if(need.Query.Supports(session.Key)){
     // For those sessions a 方管 query is cloned into RequestQuery, which the progress label reads
     // to show the searched direction.
     result.Add(new StockSearchCursor{Session=session,Client=session.Client,Need=need,RequestQuery=need.Query.Category=="方管"&&member?ProcurementPlanner.Clone(need.Query):null});
     // A rectangular 方管 is also searched the other way round: Height 100 and Width 50 add a second
     // cursor with Height 50, Width 100 and NormalizedSpec "50×100". Square sizes and an empty
     // width get one cursor.
     if(member&&need.Query.Category=="方管"&&need.Query.Width.Length>0&&need.Query.Height!=need.Query.Width){StockQuery turned=ProcurementPlanner.Clone(need.Query);turned.Height=need.Query.Width;turned.Width=need.Query.Height;turned.NormalizedSpec=turned.Height+"×"+turned.Width;result.Add(new StockSearchCursor{Session=session,Client=session.Client,Need=need,RequestQuery=turned});}
    }
    else skipped.Add(new ItemProgressView{UnsupportedLabel=need.Label,UnsupportedSource=session.Title,UnsupportedReason=session.Title+"尚未适配此品名类别，本项未查询，不猜测参数，不代表无货。"});
   }
   // When no selected session supports a 方管 or 圆钢 need, an extra skipped entry under a fixed
   // source title tells the user which login is needed.
   if((need.Query.Category=="方管"||need.Query.Category=="圆钢")&&!selected.Any(x=>need.Query.Supports(x.Key)))skipped.Add(new ItemProgressView{UnsupportedLabel=need.Label,UnsupportedSource="我的钢管",UnsupportedReason="需登录我的钢管才能查询此品类规格；本项未查询，不代表无货。"});
  }
  return result;
 }
 /// <summary>
 /// following false starts a fresh query; true continues paging the cursors left by a cancelled
 /// round.
 /// </summary>
 async Task Search(bool following){
  if(busy||importing||closing)return;
  if(sessions.Any(x=>!x.VersionAllowed)){sources.Text=status.Text=AppVersionGate.BlockedMessage;return;}
  List<ProcurementNeed>requested=null;SearchSession[]selected=null;List<StockSearchCursor>planned=null;List<ItemProgressView>plannedSkips=new List<ItemProgressView>();
  // All reading and planning happen before any state changes; a failure returns to the input tab,
  // shows the message, focuses the first bad row when known, and leaves old results in place.
  // Sessions that are not available get a skipped entry for every need.
  if(!following)try{requested=ReadNeeds();selected=Eligible(sessions);if(selected.Length==0)throw new InvalidOperationException("请先登录要查询的网站；圆钢可登录我的钢管或使用大邱庄公开查询。");planned=PlanQueries(requested,selected,plannedSkips);foreach(SearchSession session in sessions.Where(x=>!selected.Contains(x)))foreach(ProcurementNeed need in requested)plannedSkips.Add(new ItemProgressView{UnsupportedLabel=need.Label,UnsupportedSource=session.Title,UnsupportedReason=session.IsPublic?"公开来源不可用，本项未查询，不代表无货。":"未登录或会话不可用，本项未查询，请先登录此站。"});if(planned.Count==0)throw new InvalidOperationException("请先登录我的钢管或使用大邱庄公开查询；聊城钢管现货网此品类未适配。本次零请求，旧结果保留。");}catch(Exception ex){pages.SelectedTab=needHost;status.Text="整批未查询："+ex.Message;sources.Text=status.Text;sources.ForeColor=Color.FromArgb(153,52,42);sources.AutoEllipsis=false;if(firstInputError!=null){needHost.ScrollControlIntoView(firstInputError);firstInputError.Spec.Focus();firstInputError.Spec.SelectAll();firstInputError.Hint.Text=ex.Message;firstInputError.Hint.ForeColor=Color.FromArgb(153,52,42);}Form parent=FindForm();if(!SteelTheme.OfflinePreview&&parent!=null&&parent.Visible)MessageBox.Show(this,status.Text,"本次未发送查询请求",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
  try{
   if(!following){
    pages.SelectedTab=resultPage;
    ResetSupplierFold();active=requested;
    NewQueryPlanTarget();
    // Commits the new plan: fold state, filters and target batch are reset, old rows, keys,
    // cursors and warnings are cleared, and each skipped pair becomes a warning, so a query with
    // skipped sources reports as incomplete.
    loaded.Clear();loadedKeys.Clear();cursors.Clear();warnings.Clear();resumable=false;unsupported.Clear();unsupported.AddRange(plannedSkips);cursors.AddRange(planned);foreach(ItemProgressView item in unsupported)AddWarning(item.来源+" / "+item.规格+"："+item.原因);RebuildResults(true);
   }
   // Continue does nothing unless the previous round was cancelled.
   if(following&&!resumable)return;
   RemoveInvalidSources();
   // Only cursors still valid, with pages left and no error or source stop, are run; finished or
   // failed ones stay as they are.
   StockSearchCursor[]work=cursors.Where(x=>Valid(x)&&x.More&&x.Error==null&&x.StoppedBySource==null).ToArray();
   if(work.Length==0){RebuildResults(true);ShowStatus("没有可继续加载的规格分页任务；失败来源请重新登录后查询");return;}
   // The round is linked to lifetime so Dispose cancels it too; Task.Yield lets the UI show the
   // progress tab before the runner starts.
   busy=true;round=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);UpdateButtons();BeginQueryDisplay();await Task.Yield();
   if(closing||IsDisposed)return;
   // Checked after the yield so a stop click during the repaint ends the round before any request.
   if(round.IsCancellationRequested){ShowStatus("已取消，保留成功页面");return;}
   int success=0;Stopwatch paint=Stopwatch.StartNew();
   status.Text="正在自动查询全部返回分页；各站先查询所有规格首页，再轮转后续页……";
   // Page callback: rows are committed at once, but the costly rebuild runs on the first page and
   // then at most every 500 milliseconds, with other pages only refreshing progress. Error
   // callback: a warning is kept only when the cursor itself records an error or source stop, and
   // invalid sources are checked after each error. The third callback only refreshes progress.
   await StockSearchRunner.Run(cursors,round.Token,delegate(StockSearchCursor cursor,StockPage page){if(closing||IsDisposed)return;CommitRows(cursor,page);success++;UpdateQueryProgress(false);if(success==1||paint.ElapsedMilliseconds>=500){RemoveInvalidSources();RebuildResults(true);ShowStatus("查询中，已成功加载 "+success+" 页");paint.Restart();}},delegate(StockSearchCursor cursor,string error){if(closing||IsDisposed)return;if(cursor.Error!=null||cursor.StoppedBySource!=null)AddWarning(cursor.Session.Title+" / "+cursor.Need.Label+"："+error);RemoveInvalidSources();UpdateQueryProgress(false);},cursor=>{if(!closing&&!IsDisposed)UpdateQueryProgress(false);});
   // Only a cancelled round can be continued; a round that ran out of work or stopped on errors is
   // final.
   if(closing||IsDisposed)return;resumable=round.IsCancellationRequested;RemoveInvalidSources();RebuildResults(true);ShowStatus((resumable?"已取消，保留成功页面，可继续未完成查询":"自动查询已停止")+"，成功加载 "+success+" 页");
  }catch(Exception ex){if(!closing&&!IsDisposed){AddWarning(ex.Message);status.Text="查询未完成："+ex.Message;if(pages.SelectedTab==needHost)sources.Text=status.Text;}}
  finally{busy=false;if(round!=null){resumable=round.IsCancellationRequested;round.Dispose();round=null;}if(!closing&&!IsDisposed){UpdateButtons();UpdateQueryProgress(true);}}
 }
 /// <summary>
 /// Keeps rows matching the cursor's own need, then drops any whose ExactKey is already loaded, so
 /// a listing returned for two needs or both directions is stored once, by whichever cursor commits
 /// it first.
 /// </summary>
 void CommitRows(StockSearchCursor cursor,StockPage page){foreach(StockRow stock in page.Rows.Where(cursor.Need.Query.Matches))if(loadedKeys.Add(StockFold.ExactKey(stock)))loaded.Add(stock);}
 /// <summary>
 /// Sets closing first so handlers and callbacks running during teardown return early, and runs the
 /// cleanup once; cancelling lifetime also reaches a running import through its linked token.
 /// </summary>
 protected override void Dispose(bool disposing){if(disposing&&!closing){closing=true;expiry.Stop();expiry.Dispose();lifetime.Cancel();if(round!=null)round.Cancel();
  foreach(SearchSession s in sessions)s.Changed-=LoginChanged;lifetime.Dispose();}base.Dispose(disposing);}
 /// <summary>
 /// Import buttons fill tool columns 4 to 6, and the hint and row counter share the editor's second
 /// row. Each click stores its task in LastImportTask, and disposing the control cancels a running
 /// import.
 /// </summary>
 void SetupSpecImport(TableLayoutPanel editor,TableLayoutPanel tools){int x=4;foreach(Button b in new[]{importImage,importFile,cancelImport}){b.MinimumSize=new Size(100,36);b.Margin=new Padding(2,3,4,3);tools.Controls.Add(b,x++,0);}TableLayoutPanel area=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,ColumnCount=2,RowCount=1,Margin=Padding.Empty};area.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));area.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,100));importHint.AutoSize=true;importHint.Anchor=AnchorStyles.Left;importHint.Margin=new Padding(4,0,4,0);area.RowStyles.Add(new RowStyle(SizeType.AutoSize));area.SizeChanged+=delegate{importHint.MaximumSize=new Size(Math.Max(200,area.ClientSize.Width-108),0);};area.Controls.Add(importHint,0,0);area.Controls.Add(countLabel,1,0);editor.Controls.Add(area,0,1);importImage.Click+=delegate{LastImportTask=ImportSpecs(true);};importFile.Click+=delegate{LastImportTask=ImportSpecs(false);};cancelImport.Click+=delegate{if(importRound!=null)importRound.Cancel();};Disposed+=delegate{if(importRound!=null)importRound.Cancel();};}
 /// <summary>
 /// The SelectImportFile hook takes precedence over the dialog; null means nothing was chosen and
 /// the import stops before any state changes.
 /// </summary>
 string ChooseImport(bool image){if(SelectImportFile!=null)return SelectImportFile(image);using(OpenFileDialog dialog=new OpenFileDialog{Title=image?"选择本地规格图片（不会上传）":"选择本地规格文件（不会上传）",CheckFileExists=true,Multiselect=false,Filter=image?"图片 PNG/JPG/BMP|*.png;*.jpg;*.jpeg;*.bmp":"规格文件 TXT/CSV/TSV/XLSX/DOCX|*.txt;*.csv;*.tsv;*.xlsx;*.docx|全部文件（PDF不支持）|*.*"})return dialog.ShowDialog(this)==DialogResult.OK?dialog.FileName:null;}
 /// <summary>
 /// Reads on the thread pool with a token linked to lifetime, checking it again after the read
 /// since the reader may return normally after a cancel. An empty result or more than
 /// SteelSpecImporter.MaxRows leaves the rows untouched. Existing input is replaced only when every
 /// row is empty or the user confirms, and a last token check before replacing lets a cancel made
 /// during the prompt still win.
 /// </summary>
 async Task ImportSpecs(bool image){if(busy||importing||closing)return;string path=ChooseImport(image);if(path==null)return;importing=true;importRound=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);UpdateButtons();cancelImport.Enabled=true;cancelImport.Visible=true;importHint.Text="正在本地读取/识别；图片OCR最多45秒，可取消，不联网、不自动查询……";
  List<ImportedSteelSpec>items=null;try{items=await Task.Run(()=>ReadImportFile(path,importRound.Token),importRound.Token);importRound.Token.ThrowIfCancellationRequested();if(closing||IsDisposed)return;if(items.Count==0){importHint.Text="未识别到明确规格；原输入及上次查询结果保留。";return;}if(items.Count>SteelSpecImporter.MaxRows)throw new InvalidOperationException("超过200条安全上限，整批未替换。");bool replace=!needs.Any(x=>!x.Empty)||(ConfirmImportReplacement!=null?ConfirmImportReplacement(items.Count):MessageBox.Show(this,"识别到 "+items.Count+" 条规格。替换当前全部输入？重复项保留，识别可能有误，请核对后手动查询。上次查询结果不变。","确认替换输入",MessageBoxButtons.OKCancel,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)==DialogResult.OK);if(!replace){importHint.Text="已取消替换，原输入及上次查询结果保留。";return;}importRound.Token.ThrowIfCancellationRequested();ReplaceImportedNeeds(items);importHint.Text="已导入 "+items.Count+" 条（保留重复）· 请逐项校对品名、规格和原文，再手动查询；上次结果未改。";}
  catch(OperationCanceledException){if(!closing&&!IsDisposed)importHint.Text="已取消导入，原输入及上次查询结果保留。";}catch(Exception ex){if(!closing&&!IsDisposed)importHint.Text="导入失败，原输入保留："+(ex is InvalidOperationException||ex is TimeoutException?ex.Message:"文件损坏、编码或结构不受支持，请另存UTF-8文本后重试。");}
  finally{importing=false;importRound.Dispose();importRound=null;if(!closing&&!IsDisposed){cancelImport.Enabled=false;cancelImport.Visible=false;UpdateButtons();}}
 }
 /// <summary>
 /// Builds every new row before touching the panel, disposing them and rethrowing if one fails. The
 /// swap runs with layout suspended; if it throws, the old rows go back and the new ones are
 /// disposed, so input is fully replaced or unchanged. Old rows are disposed only after success.
 /// Product falls back to the imported category unless it is "自动识别", which leaves it blank.
 /// </summary>
 void ReplaceImportedNeeds(List<ImportedSteelSpec>items){var replacement=new List<NeedRow>();try{foreach(ImportedSteelSpec item in items){NeedRow card=new NeedRow();replacement.Add(card);card.Product.Text=item.Product.Length>0?item.Product:(item.Category=="自动识别"?"":item.Category);card.Spec.Text=item.Spec;card.Material.Text=item.Material;card.OriginalBeforeReview=item.Original+"\n识别来源："+item.Source;card.AccessibleDescription="原文："+item.Original+"；来源："+item.Source;card.Delete.Click+=delegate{RemoveNeed(card);};card.RowHeightChanged+=delegate{int index=needs.IndexOf(card);if(index>=0){needCards.RowStyles[index].Height=card.LayoutHeight;needCards.PerformLayout();}};}}catch{foreach(NeedRow row in replacement)row.Dispose();throw;}NeedRow[]old=needs.ToArray();needCards.SuspendLayout();try{try{needCards.Controls.Clear();needs.Clear();needs.AddRange(replacement);ResetImportedRows();}catch{needCards.Controls.Clear();needs.Clear();needs.AddRange(old);ResetImportedRows();foreach(NeedRow row in replacement)row.Dispose();throw;}}finally{needCards.ResumeLayout(true);}foreach(NeedRow row in old)row.Dispose();needHost.AutoScrollPosition=Point.Empty;pages.SelectedTab=needHost;}
 /// <summary>
 /// Parses five synthetic lines, "108x6" among them twice, so both copies arrive as separate rows.
 /// </summary>
 internal void PrepareImportPreview(){if(!SteelTheme.OfflinePreview)throw new InvalidOperationException("仅离线预览。");var items=SteelSpecImporter.Parse("108x6\n159x8\n100x50x5\n219x6\n108x6","合成导入示例",CancellationToken.None);ReplaceImportedNeeds(items);importHint.Text="已导入 5 条（保留重复）· 请逐项校对品名、规格和原文，再手动查询；上次结果未改。";}
 /// <summary>
 /// Clears row styles, re-adds each row at its list index with its own height, then applies the
 /// current width and renumbers.
 /// </summary>
 void ResetImportedRows(){needCards.RowStyles.Clear();needCards.RowCount=needs.Count;for(int i=0;i<needs.Count;i++){needCards.RowStyles.Add(new RowStyle(SizeType.Absolute,needs[i].LayoutHeight));needCards.Controls.Add(needs[i],0,i);}foreach(NeedRow row in needs)row.ApplyWidth(inputWidth);RenumberNeeds();}
 /// <summary>
 /// When confirmPlanRemoval is set it decides; offline previews refuse removal; otherwise the
 /// prompt defaults to Cancel.
 /// </summary>
 bool ConfirmPlanRemoval(string text){if(confirmPlanRemoval!=null)return confirmPlanRemoval(text);if(SteelTheme.OfflinePreview)return false;return MessageBox.Show(this,text,"确认删除询价记录",MessageBoxButtons.OKCancel,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)==DialogResult.OK;}
 /// <summary>
 /// Looks the batch up again by id, since the grid row may be stale, and does nothing if it is
 /// gone. The prompt uses the first eight characters of the id as a short id. Deleting the target
 /// batch clears targetBatch so the next addition goes elsewhere.
 /// </summary>
 void DeletePlanBatch(InquiryBatch batch){if(inquiryPlan==null||batch==null)return;InquiryBatch current=inquiryPlan.Batches().FirstOrDefault(x=>x.Id==batch.Id);if(current==null)return;int count=inquiryPlan.List().Count(x=>x.BatchId==batch.Id);if(!ConfirmPlanRemoval("删除批次："+BatchTime(current)+"（"+current.Id.Substring(0,8)+"）\n将删除该批次及 "+count+" 条货源（含询价状态、价格备注）。此操作不可撤销。"))return;try{inquiryPlan.DeleteBatch(batch.Id);if(targetBatch==batch.Id)targetBatch=null;expandedBatches.Remove(batch.Id);BindPlan(null);status.Text="已删除确认的时间批次及其货源。";}catch(Exception ex){status.Text="批次删除失败，原记录保留："+ex.Message;}}
 /// <summary>
 /// Counts are read before the prompt so the message states exactly what will be removed; query
 /// results are unaffected.
 /// </summary>
 void ClearPlanRecords(){if(inquiryPlan==null)return;int batches=inquiryPlan.Batches().Count;int items=inquiryPlan.List().Count;
  if(!ConfirmPlanRemoval("清空全部询价记录："+batches+" 个批次、"+items+" 条货源。\n包括空批次、询价状态和价格备注；此操作不可撤销。不影响查询结果。"))return;
  try{inquiryPlan.ClearAll();targetBatch=null;expandedBatches.Clear();BindPlan(null);plans.ClearSelection();plans.CurrentCell=null;status.Text="已清空全部询价批次和货源。";}catch(Exception ex){status.Text="清空失败，原记录保留："+ex.Message;}}
 /// <summary>
 /// Splits the text on whitespace and requires every term to appear, ignoring case, in at least one
 /// field, possibly a different field per term: "Q235 天津" matches a row with Q235 in 材质 and 天津 in
 /// 产地. Null or blank text gives no terms, so every non-null row matches.
 /// </summary>
 internal static bool MatchesLocalSearch(StockRow row,string text){if(row==null)return false;string[]fields={row.商家,row.规格,row.品种,row.材质,row.产地,row.仓库,row.来源,row.类型,row.数量,row.价格,row.联系电话,row.更新时间,row.标记,row.备注};return (text??"").Split((char[])null,StringSplitOptions.RemoveEmptyEntries).All(term=>fields.Any(value=>(value??"").IndexOf(term,StringComparison.OrdinalIgnoreCase)>=0));}
 string SelectedPlatform=>platformFilter.SelectedIndex<=0?null:Convert.ToString(platformFilter.SelectedItem);
 /// <summary>
 /// Lists every session title, then any other source title in loaded, without repeats, and keeps
 /// the previous choice while it is still listed. filterBinding blocks the change handler, which
 /// would otherwise rebuild results from inside RebuildResults.
 /// </summary>
 void RefreshPlatformFilters(bool reset){string previous=reset?null:SelectedPlatform;filterBinding=true;try{platformFilter.Items.Clear();platformFilter.Items.Add("选择平台");foreach(string name in sessions.Select(x=>x.Title).Concat(loaded.Select(x=>x.来源)).Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal))platformFilter.Items.Add(name);platformFilter.SelectedIndex=previous!=null&&platformFilter.Items.Contains(previous)?platformFilter.Items.IndexOf(previous):0;}finally{filterBinding=false;}}
 /// <summary>
 /// Passing false skips the progress refresh because only filters changed.
 /// </summary>
 void ApplyResultFilters(){RebuildResults(false);status.Text="仅筛选本次已加载规格、平台与关键词货源；不联网、不重新查询；对比记录及逐项进度不受影响。";}
 ProcurementNeed SelectedNeed=>needFilter.SelectedIndex<=0||needFilter.SelectedIndex>active.Count?null:active[needFilter.SelectedIndex-1];
 /// <summary>
 /// A row is shown only when it passes all three filters; with no need, no platform and empty
 /// search text, every row passes.
 /// </summary>
 bool VisibleStock(StockRow stock){return (SelectedNeed==null||SelectedNeed.Query.Matches(stock))&&(SelectedPlatform==null||stock.来源==SelectedPlatform)&&MatchesLocalSearch(stock,appliedLocalSearch);}
 /// <summary>
 /// Rebuilds the spec filter from active with the all-specs entry at index 0, using a label built
 /// from the query when a need has none.
 /// </summary>
 void ResetNeedFilter(){filterBinding=true;try{needFilter.Items.Clear();needFilter.Items.Add("全部规格");foreach(ProcurementNeed need in active)needFilter.Items.Add(need.Label??NeedLabel(need.Query));needFilter.SelectedIndex=0;}finally{filterBinding=false;}}
 static string NeedLabel(StockQuery q)=>q.Category+" "+q.FullSpec+" · 品种："+(q.Product.Length==0?"不限":q.Product)+" · 材质："+(q.Material.Length==0?"不限":q.Material)+" · 产地："+(q.Origin.Length==0?"不限":q.Origin)+" · 公司："+(q.Company.Length==0?"不限":q.Company);
 /// <summary>
 /// Runs when a new result set replaces the old: clears the local search, drops the target batch so
 /// the next addition starts a new batch, and resets both filters.
 /// </summary>
 void NewQueryPlanTarget(){appliedLocalSearch="";localSearch.Clear();targetBatch=null;UpdateTargetLabel();ResetNeedFilter();RefreshPlatformFilters(true);}
 /// <summary>
 /// Shows a target only while that batch still exists in the store; otherwise the label says the
 /// first addition creates a batch.
 /// </summary>
 void UpdateTargetLabel(){InquiryBatch active=inquiryPlan==null?null:inquiryPlan.Batches().FirstOrDefault(x=>x.Id==targetBatch);targetLabel.Text=active==null?"添加目标：首次加入货源时新建批次（查询本身不建空批）":"添加目标："+BatchTime(active)+" · "+active.Id.Substring(0,8)+"（点击批次“添加货源”可切换）";}
 static string BatchTime(InquiryBatch batch)=>batch.CreatedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
 /// <summary>
 /// Saves an empty batch and makes it the target, so later additions go into it.
 /// </summary>
 void StartManualBatch(){if(inquiryPlan==null)return;try{InquiryBatch batch=inquiryPlan.NewBatch();targetBatch=batch.Id;BindPlan(null);status.Text="已保存空的手动批次；展开后添加货源。";}catch(Exception ex){status.Text="新建失败，原计划未更改："+ex.Message;}}
 void SetupInquiryPlan(FlowLayoutPanel tools){Button manual=new SteelButton{Text="手动新建批次",AutoSize=true,Margin=new Padding(2,1,4,1)};FlowLayoutPanel recordActions=new FlowLayoutPanel{Dock=DockStyle.Top,Height=44,WrapContents=false};SteelButton clearAll=new SteelButton{Name="ClearAllInquiryRecords",Text="清空全部记录",AutoSize=true,Margin=new Padding(2,1,4,1)};clearAll.Click+=delegate{ClearPlanRecords();};recordActions.Controls.Add(manual);recordActions.Controls.Add(clearAll);recordActions.Controls.Add(planCount);results.TabPages[1].Controls.Add(recordActions);manual.Click+=delegate{StartManualBatch();};
  // Sixteen columns with fixed widths: column 1 is the action button, column 2 the quoted checkbox
  // and column 3 the price note, and only columns 2 and 3 are editable; the edit handlers below
  // refer to them by position.
  plans.AutoGenerateColumns=false;plans.ReadOnly=false;plans.EditMode=DataGridViewEditMode.EditOnEnter;plans.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.None;plans.AutoSizeRowsMode=DataGridViewAutoSizeRowsMode.None;plans.RowTemplate.Height=38;string[]captions={"添加时间","操作","已询价","价格备注","公司","规格","材质","产地","品种","类型","数量快照","网站价格","联系电话","来源","仓库","网站更新时间"};int[]widths={235,120,75,240,240,110,90,90,100,60,95,100,210,140,100,140};
  for(int i=0;i<captions.Length;i++){DataGridViewColumn c=i==2?(DataGridViewColumn)new DataGridViewCheckBoxColumn():i==1?new DataGridViewButtonColumn{CellTemplate=new SteelActionCell()}:new DataGridViewTextBoxColumn();c.Name=c.HeaderText=captions[i];c.Width=widths[i];c.SortMode=DataGridViewColumnSortMode.NotSortable;c.ReadOnly=i!=2&&i!=3;if(i==3)((DataGridViewTextBoxColumn)c).MaxInputLength=2000;plans.Columns.Add(c);}
  // Editing is refused outside item rows and columns 2 and 3. A checkbox change commits at once so
  // CellValueChanged fires on the click, not when the cell is left. Data errors are swallowed and
  // reported. The stores are created lazily from Load and VisibleChanged, only on a visible form
  // outside offline preview; a plan store whose constructor throws stays null and is reported.
  plans.DefaultCellStyle.WrapMode=DataGridViewTriState.False;plans.ScrollBars=ScrollBars.Both;foreach(string name in new[]{"规格","联系电话"}){plans.Columns[name].MinimumWidth=name=="规格"?110:210;plans.Columns[name].AutoSizeMode=DataGridViewAutoSizeColumnMode.DisplayedCells;}plans.CellContentClick+=PlanContentClick;plans.CellClick+=PlanClick;plans.KeyDown+=PlanKey;plans.CellBeginEdit+=delegate(object sender,DataGridViewCellCancelEventArgs e){if(planBinding||e.RowIndex<0||!(plans.Rows[e.RowIndex].Tag is InquiryPlanItem)||(e.ColumnIndex!=2&&e.ColumnIndex!=3))e.Cancel=true;};plans.CurrentCellDirtyStateChanged+=delegate{if(!planBinding&&plans.IsCurrentCellDirty&&plans.CurrentCell!=null&&plans.CurrentCell.ColumnIndex==2)plans.CommitEdit(DataGridViewDataErrorContexts.Commit);};plans.CellValueChanged+=PlanValueChanged;plans.DataError+=delegate(object sender,DataGridViewDataErrorEventArgs e){e.ThrowException=false;e.Cancel=true;status.Text="输入无效，未保存："+(e.Exception==null?"未知":e.Exception.Message);};grid.CellContentClick+=AllStockClick;grid.CellDoubleClick+=AllStockDoubleClick;applyLocalSearch.Click+=delegate{appliedLocalSearch=localSearch.Text.Trim();ApplyResultFilters();};showAllLocal.Click+=delegate{localSearch.Clear();appliedLocalSearch="";ApplyResultFilters();};needFilter.SelectedIndexChanged+=delegate{if(!filterBinding)ApplyResultFilters();};platformFilter.SelectedIndexChanged+=delegate{if(!filterBinding)ApplyResultFilters();};foreach(ComboBox box in new[]{needFilter,platformFilter}){ComboBox target=box;EventHandler adapt=delegate{target.DropDownWidth=Math.Max(1,target.Width);};target.SizeChanged+=adapt;target.HandleCreated+=adapt;target.DropDown+=adapt;adapt(target,EventArgs.Empty);}ResetNeedFilter();RefreshPlatformFilters(true);Action initialize=delegate{Form form=FindForm();if(SteelTheme.OfflinePreview||inquiryPlan!=null||closing||!Visible||form==null||!form.Visible)return;try{inquiryPlan=new InquiryPlanStore();BindPlan(null);}catch(Exception ex){status.Text="对比结果不可用："+ex.Message;}try{if(inquiries==null){inquiries=new InquiryStore();expiry.Start();RefreshInquiries();}}catch(Exception ex){status.Text="询价记录不可用："+ex.Message;}};Load+=delegate{initialize();};VisibleChanged+=delegate{initialize();};BindPlan(null);}
 /// <summary>
 /// Skipped while binding, since BindPlan itself sets cell values; on failure the grid is rebound
 /// so cells show the stored values again.
 /// </summary>
 void SavePlan(string id,bool quoted,string note){if(planBinding||inquiryPlan==null)return;try{inquiryPlan.Update(id,quoted,note);BindPlan(id);status.Text="已保存行内编辑；批次及货源时间保持不变。";}catch(Exception ex){BindPlan(id);status.Text="保存失败，已恢复原值："+ex.Message;}}
 /// <summary>
 /// Rebuilds the whole grid from the store, keeping the selected item or batch header and both
 /// scroll offsets.
 /// </summary>
 void BindPlan(string selected){if(planBinding)return;planBinding=true;try{
   if(selected==null&&plans.CurrentRow!=null&&plans.CurrentRow.Tag is InquiryPlanItem)selected=((InquiryPlanItem)plans.CurrentRow.Tag).Id;
   string currentBatch=plans.CurrentRow!=null&&plans.CurrentRow.Tag is InquiryBatch?((InquiryBatch)plans.CurrentRow.Tag).Id:null;int top=plans.FirstDisplayedScrollingRowIndex;int horizontal=plans.HorizontalScrollingOffset;
   // Expanded ids are limited to batches that still exist.
   List<InquiryBatch> batches=inquiryPlan==null?new List<InquiryBatch>():inquiryPlan.Batches();List<InquiryPlanItem> items=inquiryPlan==null?new List<InquiryPlanItem>():inquiryPlan.List();expandedBatches.IntersectWith(batches.Select(x=>x.Id));plans.Rows.Clear();
   // Newest batches first; batches with equal creation times are ordered by store position, later
   // first.
   foreach(InquiryBatch batch in batches.Select((value,index)=>new{value,index}).OrderByDescending(x=>x.value.CreatedAtUtc).ThenByDescending(x=>x.index).Select(x=>x.value)){
    // Header row: column 0 carries the fold marker and local creation time, column 4 the item
    // count and short id, marked when it is the current target.
    var batchItems=items.Where(x=>x.BatchId==batch.Id).ToList();int row=plans.Rows.Add((expandedBatches.Contains(batch.Id)?"⌄ 收起 · ":"› 展开 · ")+BatchTime(batch),"",false,"",batchItems.Count+" 条货源 · "+batch.Id.Substring(0,8)+(batch.Id==targetBatch?" · 当前目标":""));
    // The header's button and checkbox cells become text cells, so headers show neither; handlers
    // tell a header from the same batch's add-stock row by Cells[1] not being a button cell.
    DataGridViewRow groupRow=plans.Rows[row];groupRow.Tag=batch;groupRow.ReadOnly=true;groupRow.Height=44;groupRow.DefaultCellStyle.BackColor=Color.FromArgb(229,241,244);groupRow.Cells[1]=new DataGridViewTextBoxCell();groupRow.Cells[2]=new DataGridViewTextBoxCell{ValueType=typeof(string),Value=""};
    if(expandedBatches.Contains(batch.Id)){
     // An expanded batch adds an add-stock row tagged with the batch, a destructive delete-batch
     // row tagged with DeleteBatchAction, then one row per item with its own delete button.
     row=plans.Rows.Add("    ↳ 批次操作","添加货源",false);DataGridViewRow actionRow=plans.Rows[row];actionRow.Tag=batch;actionRow.ReadOnly=true;actionRow.Cells[2]=new DataGridViewTextBoxCell{ValueType=typeof(string),Value=""};
     row=plans.Rows.Add("    ↳ 删除此时间批次","删除整批",false);DataGridViewRow deleteRow=plans.Rows[row];deleteRow.Tag=new DeleteBatchAction{Batch=batch};deleteRow.ReadOnly=true;deleteRow.Cells[1]=new SteelActionCell{Value="删除整批",Destructive=true};deleteRow.Cells[2]=new DataGridViewTextBoxCell{ValueType=typeof(string),Value=""};
     // Item rows show the stock stored with each item; the remembered item id regains the current
     // cell on its note column.
     foreach(InquiryPlanItem item in batchItems){StockRow s=item.Stock;row=plans.Rows.Add("    "+item.AddedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),"删除此货源",item.Quoted,item.PriceNote,s.商家,s.规格,s.材质,s.产地,s.品种,s.类型,s.数量,s.价格,s.联系电话,s.来源,s.仓库,s.更新时间);DataGridViewRow detail=plans.Rows[row];detail.Tag=item;detail.Cells[1]=new SteelActionCell{Value="删除此货源",Destructive=true};if(item.Id==selected){plans.CurrentCell=detail.Cells[3];detail.Selected=true;}}
    }
   }
   // With no item to select, focus returns to the batch header that was current before the
   // rebuild, if it still exists.
   if(selected==null){plans.ClearSelection();plans.CurrentCell=null;foreach(DataGridViewRow header in plans.Rows)if(header.Tag is InquiryBatch&&((InquiryBatch)header.Tag).Id==currentBatch&&!(header.Cells[1] is DataGridViewButtonCell)){plans.CurrentCell=header.Cells[0];header.Selected=true;break;}}
   // The scroll position is clamped to the new row count, since collapsing or deleting can shorten
   // the list.
   if(top>=0&&plans.Rows.Count>0)plans.FirstDisplayedScrollingRowIndex=Math.Min(top,plans.Rows.Count-1);plans.HorizontalScrollingOffset=horizontal;
   planCount.Text="货源 "+items.Count+"/50 · 批次 "+batches.Count+"/50";UpdateTargetLabel();
  }finally{planBinding=false;}
 }
 bool ValidPlanEvent(DataGridViewCellEventArgs e){return !planBinding&&!closing&&e.RowIndex>=0&&e.RowIndex<plans.Rows.Count&&e.ColumnIndex>=0&&e.ColumnIndex<plans.Columns.Count;}
 /// <summary>
 /// Only a column-0 click on a batch header toggles it; the add-stock row also carries the batch
 /// but has a button cell and is ignored.
 /// </summary>
 void PlanClick(object sender,DataGridViewCellEventArgs e){if(!ValidPlanEvent(e)||e.ColumnIndex!=0)return;InquiryBatch batch=plans.Rows[e.RowIndex].Tag as InquiryBatch;if(batch==null||plans.Rows[e.RowIndex].Cells[1] is DataGridViewButtonCell)return;if(!expandedBatches.Remove(batch.Id))expandedBatches.Add(batch.Id);BindPlan(null);}
 /// <summary>
 /// Enter or Space on a header toggles it like a click. BindPlan rebuilds every row, so the header
 /// with the same id is found again to keep keyboard focus, and the key is suppressed so the grid
 /// does not move to the next row.
 /// </summary>
 void PlanKey(object sender,KeyEventArgs e){if(e.KeyCode!=Keys.Return&&e.KeyCode!=Keys.Space)return;DataGridViewRow row=plans.CurrentRow;if(row==null||!(row.Tag is InquiryBatch)||row.Cells[1] is DataGridViewButtonCell)return;
  string id=((InquiryBatch)row.Tag).Id;PlanClick(sender,new DataGridViewCellEventArgs(0,row.Index));foreach(DataGridViewRow header in plans.Rows)if(header.Tag is InquiryBatch&&((InquiryBatch)header.Tag).Id==id&&!(header.Cells[1] is DataGridViewButtonCell)){plans.CurrentCell=header.Cells[0];break;}e.Handled=true;e.SuppressKeyPress=true;}
 /// <summary>
 /// Dispatches on the row's Tag: DeleteBatchAction deletes the batch after confirmation, an
 /// InquiryBatch on an add-stock row becomes the target (only while still stored) and switches to
 /// the supplier tab, and an InquiryPlanItem deletes just that item.
 /// </summary>
 void PlanContentClick(object sender,DataGridViewCellEventArgs e){
  if(!ValidPlanEvent(e)||e.ColumnIndex!=1||inquiryPlan==null)return;DataGridViewRow row=plans.Rows[e.RowIndex];if(!(row.Cells[1] is DataGridViewButtonCell))return;
  DeleteBatchAction deleteAction=row.Tag as DeleteBatchAction;if(deleteAction!=null){DeletePlanBatch(deleteAction.Batch);return;}
  InquiryBatch startBatch=row.Tag as InquiryBatch;if(startBatch!=null){if(!inquiryPlan.Batches().Any(x=>x.Id==startBatch.Id))return;targetBatch=startBatch.Id;UpdateTargetLabel();results.SelectedIndex=0;BindPlan(null);status.Text="随后加入的具体货源将追加到上方明确显示的目标批次。";return;}
  InquiryPlanItem detail=row.Tag as InquiryPlanItem;if(detail==null)return;
  try{inquiryPlan.Delete(detail.Id);BindPlan(null);status.Text="已删除点击的具体货源；批次保留。";}catch(Exception ex){BindPlan(detail.Id);status.Text="删除失败，原记录保留："+ex.Message;}
 }
 /// <summary>
 /// Both editable cells are read together, and values of the wrong type are refused by rebinding,
 /// which restores the stored values.
 /// </summary>
 void PlanValueChanged(object sender,DataGridViewCellEventArgs e){if(!ValidPlanEvent(e)||(e.ColumnIndex!=2&&e.ColumnIndex!=3))return;DataGridViewRow row=plans.Rows[e.RowIndex];InquiryPlanItem item=row.Tag as InquiryPlanItem;if(item==null)return;object quoted=row.Cells[2].Value,note=row.Cells[3].Value;if(!(quoted is bool)||(note!=null&&!(note is string))){BindPlan(item.Id);status.Text="输入类型无效，已恢复原值。";return;}
  // SavePlan rebuilds every row, so it waits until the grid has finished the key or click that committed the edit.
  BeginInvoke(new Action(()=>SavePlan(item.Id,(bool)quoted,(string)note??"")));}
 /// <summary>
 /// Double-clicking a stock row edits its merchant's inquiry record; records are keyed by merchant
 /// name, so after RefreshInquiries every row of that merchant shows the new mark and note.
 /// </summary>
 void AllStockDoubleClick(object sender,DataGridViewCellEventArgs e){StockRow s=binding||closing||inquiries==null||e.RowIndex<0||e.RowIndex>=grid.Rows.Count?null:grid.Rows[e.RowIndex].DataBoundItem as StockRow;if(s==null)return;
  try{using(InquiryDialog dialog=new InquiryDialog(s.商家,s.规格,inquiries.Get(s.商家))){if(dialog.ShowDialog(FindForm())!=DialogResult.OK)return;inquiries.Save(s.商家,dialog.Quoted,dialog.Note);}RefreshInquiries();}catch(Exception ex){status.Text=ex.Message;}}
 /// <summary>
 /// Only the added button column reacts; other cells of the all-stock grid do nothing on click.
 /// </summary>
 void AllStockClick(object sender,DataGridViewCellEventArgs e){if(binding||closing||e.RowIndex<0||e.RowIndex>=grid.Rows.Count||e.ColumnIndex<0||e.ColumnIndex>=grid.Columns.Count)return;if(grid.Columns[e.ColumnIndex].Name=="AddInquiryPlan")AddStockToPlan(grid.Rows[e.RowIndex].DataBoundItem as StockRow);}
 /// <summary>
 /// A null targetBatch lets the store pick the batch; the returned item's batch becomes the target
 /// and is expanded. The message tells an existing identical entry, an addition made when the count
 /// already equalled InquiryPlanStore.Limit, and a plain addition apart.
 /// </summary>
 void AddStockToPlan(StockRow stock){if(stock==null)return;if(inquiryPlan==null){status.Text="本机对比结果未加载，不能添加。";return;}
  try{int before=inquiryPlan.List().Count;bool existing;InquiryPlanItem item=inquiryPlan.Add(targetBatch,stock,out existing);targetBatch=item.BatchId;expandedBatches.Add(item.BatchId);BindPlan(item.Id);status.Text=existing?"该批次已有相同货源，已定位原记录；未移除货源，快照、时间、状态和备注不变。":before==InquiryPlanStore.Limit?"已保存新货源，并自动移除添加时间最早的1条旧货源（同时间按原保存顺序）；共50条。":"已将点击的具体货源加入目标批次并保存。";}catch(Exception ex){status.Text="添加失败，原计划未更改："+ex.Message;}
 }
 /// <summary>
 /// Copies the first loaded row under another source, phone and warehouse so the same listing
 /// appears from two sources; loaded must not be empty.
 /// </summary>
 internal void PrepareAllStockPreview(){if(!SteelTheme.OfflinePreview)throw new InvalidOperationException("仅离线预览。");StockRow second=InquiryPlanStore.CopyStock(loaded[0]);second.来源="另一演示站（合成数据）";second.电话="另一合成联系人";second.仓库="演示库乙";loaded.Add(second);RebuildResults(true);results.SelectedIndex=2;}
 /// <summary>
 /// Offline-only: builds an InquiryPlanStore on a new file in the working directory whose clock
 /// lambda reads the local date, refusing to overwrite an existing file. Moving date before each
 /// batch, in the order 1, 3 and 2 days later, makes the newest-first sort visible; each batch gets
 /// the first two loaded rows.
 /// </summary>
 internal void PrepareInquiryPlanPreview(){if(!SteelTheme.OfflinePreview)throw new InvalidOperationException("仅离线预览。");if(inquiryPlan!=null)throw new InvalidOperationException("合成预览只能初始化一次。");string file=Path.Combine(Environment.CurrentDirectory,"synthetic-plan.json");if(File.Exists(file))throw new InvalidOperationException("合成文件已存在，拒绝覆盖；请使用新的隔离预览目录。");DateTimeOffset date=new DateTimeOffset(2026,11,5,8,0,0,TimeSpan.Zero);inquiryPlan=new InquiryPlanStore(file,()=>date);foreach(int day in new[]{1,3,2}){date=new DateTimeOffset(2026,11,5+day,8,0,0,TimeSpan.Zero);StartManualBatch();AddStockToPlan(loaded[0]);AddStockToPlan(loaded[1]);}InquiryPlanItem first=inquiryPlan.List()[0];SavePlan(first.Id,true,"合成示例报价；非真实询价");expandedBatches.Clear();BindPlan(null);results.SelectedIndex=1;progressText.Text="隔离合成询价批次 · 不读取用户数据";queryProgress.MarqueeAnimationSpeed=0;queryProgress.Style=ProgressBarStyle.Blocks;queryProgress.Value=0;}
 /// <summary>
 /// Expands every batch of the store set up by the previous preview.
 /// </summary>
 internal void PrepareExpandedPlanPreview(){foreach(InquiryBatch batch in inquiryPlan.Batches())expandedBatches.Add(batch.Id);BindPlan(null);}
 /// <summary>
 /// Selects the first need in the filter and expands the first supplier row, if one exists.
 /// </summary>
 internal void PrepareFilteredPreview(){ResetNeedFilter();needFilter.SelectedIndex=1;expandedSuppliers.Clear();if(suppliers.Rows.Count>0)SupplierFoldClick(suppliers,new DataGridViewCellEventArgs(0,0));}
 /// <summary>
 /// Visited and unvisited merchant headers get different backgrounds.
 /// </summary>
 static Color SupplierBackground(bool visited){return visited?Color.FromArgb(246,237,214):Color.FromArgb(229,241,244);}
 /// <summary>
 /// Builds the supplier grid by hand: a heading row per merchant and, below an expanded merchant,
 /// one row per listing, with the add button column shown first.
 /// </summary>
 void SetupSupplierFold(){
  suppliers.AutoGenerateColumns=false;suppliers.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.None;suppliers.AutoSizeRowsMode=DataGridViewAutoSizeRowsMode.None;suppliers.RowTemplate.Height=36;suppliers.DefaultCellStyle.WrapMode=DataGridViewTriState.False;
  string[] names={"Company","DemandCount","AddSupplierStock","StockSpec","StockMaterial","StockOrigin","StockProduct","StockQuantity","StockPrice","StockContact","StockSource","StockWarehouse","StockUpdated"};
  string[] captions={"商家 / 货源（点击公司展开）","规格数","操作","规格","材质","产地","品种","数量快照","网站价格","联系电话","来源","仓库","网站更新时间"};
  int[]widths={270,110,124,108,90,90,110,100,110,230,150,100,140};
  for(int i=0;i<names.Length;i++){
   DataGridViewColumn column=i==2?(DataGridViewColumn)new DataGridViewButtonColumn{CellTemplate=new SteelActionCell()}:new DataGridViewTextBoxColumn();column.Name=names[i];column.HeaderText=captions[i];column.Width=widths[i];column.SortMode=DataGridViewColumnSortMode.NotSortable;suppliers.Columns.Add(column);
  }
  // On listing rows columns 0 and 1 hold spec and material, so their captions are renamed and the
  // separate spec and material columns hidden; heading rows are drawn across the whole row by
  // PaintSupplierHeading.
  suppliers.Columns[2].DisplayIndex=0;suppliers.Columns["Company"].HeaderText="规格";suppliers.Columns["DemandCount"].HeaderText="材质";suppliers.Columns["StockSpec"].Visible=false;
  suppliers.Columns["StockMaterial"].Visible=false;
  // Fitting reruns on vertical scroll, resize and show because FitSupplierVisibleColumns measures
  // only rows on screen.
  foreach(DataGridViewColumn column in suppliers.Columns)column.DefaultCellStyle.WrapMode=DataGridViewTriState.False;suppliers.RowTemplate.Height=40;suppliers.ScrollBars=ScrollBars.Both;suppliers.Scroll+=delegate(object sender,ScrollEventArgs e){if(e.ScrollOrientation==ScrollOrientation.VerticalScroll)FitSupplierVisibleColumns();};suppliers.SizeChanged+=delegate{FitSupplierVisibleColumns();};suppliers.VisibleChanged+=delegate{if(suppliers.Visible)FitSupplierVisibleColumns();};suppliers.RowPostPaint+=PaintSupplierHeading;suppliers.CellClick+=SupplierFoldClick;suppliers.KeyDown+=SupplierFoldKey;
 }
 void ResetSupplierFold(){expandedSuppliers.Clear();visitedSuppliers.Clear();}
 /// <summary>
 /// Rebuilds the folded list from the current plan, keeping the selected merchant or listing and
 /// both scroll offsets; expanded merchants no longer in loaded are forgotten.
 /// </summary>
 void BindSupplierFold(){
  object selected=suppliers.CurrentRow==null?null:suppliers.CurrentRow.Tag;string selectedSupplier=selected is SupplierCoverage?((SupplierCoverage)selected).商家:null;int top=suppliers.FirstDisplayedScrollingRowIndex;int horizontal=suppliers.HorizontalScrollingOffset;
  List<SupplierCoverage>suppliersRows=procurement==null?new List<SupplierCoverage>():procurement.Suppliers;expandedSuppliers.IntersectWith(loaded.Select(s=>s.商家));
  suppliers.SuspendLayout();
  try{
   suppliers.Rows.Clear();
   foreach(SupplierCoverage supplier in suppliersRows){
    // Merchants left with no rows after filtering are omitted. The heading shows fold state,
    // merchant, distinct sources and coverage, recounted as the active needs matched by visible
    // rows when a spec or platform filter is set. Height is measured word-wrapped at the grid
    // width less 32 pixels, at least 44, and the button cell becomes text.
    List<StockRow>visibleRows=supplier.Rows.Where(VisibleStock).ToList();if(visibleRows.Count==0)continue;string platformText=string.Join("、",visibleRows.Select(x=>x.来源).Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal).ToArray());string heading=(expandedSuppliers.Contains(supplier.商家)?"⌄ 收起 · ":"› 展开 · ")+supplier.商家+"  【来源："+(platformText.Length==0?"未提供":platformText)+"】"+"  · "+(SelectedNeed==null&&SelectedPlatform==null?supplier.覆盖情况:active.Count(n=>visibleRows.Any(n.Query.Matches))+" 项（已加载）");int row=suppliers.Rows.Add(new object[]{heading});DataGridViewRow parent=suppliers.Rows[row];parent.Tag=supplier;parent.Cells[2]=new DataGridViewTextBoxCell();parent.Cells[0].ToolTipText=heading;parent.DefaultCellStyle.WrapMode=DataGridViewTriState.False;parent.Height=Math.Max(44,TextRenderer.MeasureText(heading,suppliers.Font,new Size(Math.Max(200,suppliers.ClientSize.Width-32),0),TextFormatFlags.WordBreak).Height+16);parent.MinimumHeight=parent.Height;parent.DefaultCellStyle.BackColor=SupplierBackground(visitedSuppliers.Contains(supplier.商家));
    // An expanded merchant lists each visible row, numbered in the tooltip, with the add button in
    // column 2.
    if(expandedSuppliers.Contains(supplier.商家)){int number=0;foreach(StockRow stock in visibleRows){number++;row=suppliers.Rows.Add(new object[]{stock.规格,stock.材质,"加入对比",stock.规格,stock.材质,stock.产地,stock.品种,stock.数量,stock.价格,stock.联系电话,stock.来源,stock.仓库,stock.更新时间});suppliers.Rows[row].Tag=stock;suppliers.Rows[row].Cells[0].ToolTipText="货源 "+number+" · "+stock.规格;suppliers.Rows[row].Height=40;suppliers.Rows[row].Cells[0].Style.WrapMode=DataGridViewTriState.False;}}
   }
   // Reselects by merchant name for headings and by reference for listings, since every row was
   // recreated.
   suppliers.ClearSelection();suppliers.CurrentCell=null;foreach(DataGridViewRow row in suppliers.Rows){SupplierCoverage itemSupplier=row.Tag as SupplierCoverage;if(selectedSupplier!=null&&itemSupplier!=null&&itemSupplier.商家==selectedSupplier||selected is StockRow&&ReferenceEquals(row.Tag,selected)){suppliers.CurrentCell=row.Cells[0];row.Selected=true;break;}}
   if(top>=0&&suppliers.Rows.Count>0)suppliers.FirstDisplayedScrollingRowIndex=Math.Min(top,suppliers.Rows.Count-1);suppliers.HorizontalScrollingOffset=horizontal;
  }finally{suppliers.ResumeLayout();}
  FitSupplierVisibleColumns();
 }
 /// <summary>
 /// Unlike FitVisibleStockColumns, width starts from the header text, so columns can also narrow.
 /// Only listing rows are measured; heading text is drawn across the row and would otherwise widen
 /// column 0.
 /// </summary>
 void FitSupplierVisibleColumns(){int first=Math.Max(0,suppliers.FirstDisplayedScrollingRowIndex);int visibleRows=Math.Max(1,suppliers.ClientSize.Height/40+2);foreach(DataGridViewColumn column in suppliers.Columns){if(!column.Visible||column is DataGridViewButtonColumn)continue;Size header=TextRenderer.MeasureText(column.HeaderText,column.InheritedStyle.Font,Size.Empty,TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine);int width=header.Width+suppliers.ColumnHeadersDefaultCellStyle.Padding.Horizontal+12;for(int rowIndex=first;rowIndex<Math.Min(suppliers.Rows.Count,first+visibleRows);rowIndex++){DataGridViewRow row=suppliers.Rows[rowIndex];if(!(row.Tag is StockRow))continue;DataGridViewCell cell=row.Cells[column.Index];int needed=TextRenderer.MeasureText(Convert.ToString(cell.Value),cell.InheritedStyle.Font,Size.Empty,TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine).Width+cell.InheritedStyle.Padding.Horizontal+12;width=Math.Max(width,needed);}if(width!=column.Width)column.Width=width;}}
 /// <summary>
 /// Paints over the whole row after default painting, so heading text wraps across the full client
 /// width instead of being clipped to column 0; the selected colour depends on whether the merchant
 /// was visited.
 /// </summary>
 void PaintSupplierHeading(object sender,DataGridViewRowPostPaintEventArgs e){DataGridViewRow row=suppliers.Rows[e.RowIndex];if(!(row.Tag is SupplierCoverage))return;Rectangle bounds=new Rectangle(0,e.RowBounds.Top,suppliers.ClientSize.Width,e.RowBounds.Height);using(SolidBrush brush=new SolidBrush(row.Selected?(visitedSuppliers.Contains(((SupplierCoverage)row.Tag).商家)?Color.FromArgb(232,216,179):Color.FromArgb(219,235,250)):row.DefaultCellStyle.BackColor))e.Graphics.FillRectangle(brush,bounds);bounds.Inflate(-10,-6);TextRenderer.DrawText(e.Graphics,Convert.ToString(row.Cells[0].Value),suppliers.Font,bounds,SteelTheme.Ink,TextFormatFlags.WordBreak|TextFormatFlags.VerticalCenter);}
 /// <summary>
 /// A heading click toggles its merchant and marks it visited when expanding; on a listing row only
 /// the add button column adds it to the comparison.
 /// </summary>
 void SupplierFoldClick(object sender,DataGridViewCellEventArgs e){if(binding||closing||e.RowIndex<0||e.RowIndex>=suppliers.Rows.Count||e.ColumnIndex<0||e.ColumnIndex>=suppliers.Columns.Count)return;DataGridViewRow row=suppliers.Rows[e.RowIndex];SupplierCoverage supplier=row.Tag as SupplierCoverage;if(supplier!=null){suppliers.CurrentCell=row.Cells[0];if(!expandedSuppliers.Remove(supplier.商家)){expandedSuppliers.Add(supplier.商家);visitedSuppliers.Add(supplier.商家);}BindSupplierFold();return;}if(suppliers.Columns[e.ColumnIndex].Name=="AddSupplierStock")AddStockToPlan(row.Tag as StockRow);}
 /// <summary>
 /// Enter or Space acts as a click on column 0 for headings, which toggles, or column 2 for
 /// listings, which adds; the key is always consumed.
 /// </summary>
 void SupplierFoldKey(object sender,KeyEventArgs e){if(e.KeyCode!=Keys.Return&&e.KeyCode!=Keys.Space)return;if(suppliers.CurrentRow!=null){DataGridViewRow row=suppliers.CurrentRow;SupplierFoldClick(sender,new DataGridViewCellEventArgs(row.Tag is SupplierCoverage?0:2,row.Index));}e.Handled=true;e.SuppressKeyPress=true;}
 internal void PrepareSupplierFoldPreview(){if(!SteelTheme.OfflinePreview)throw new InvalidOperationException("仅离线预览。");SupplierFoldClick(suppliers,new DataGridViewCellEventArgs(0,0));}
 /// <summary>
 /// Builds one 方管 need and six synthetic rows under one merchant, the first row's spec text
 /// differing from the other five only in number formatting; all selects the all-stock tab,
 /// otherwise the supplier tab with its first merchant expanded.
 /// </summary>
 internal void PrepareCompactStockPreview(bool all){if(!SteelTheme.OfflinePreview)throw new InvalidOperationException("仅合成离线预览。");PreparePreview(true);loaded.Clear();ResetSupplierFold();active=new List<ProcurementNeed>{new ProcurementNeed{Query=new StockQuery{Category="方管",Product="方管",RawSpec="100*100*5.0*6",NormalizedSpec="100×100×5×6",Height="100",Width="100"}}};NewQueryPlanTarget();for(int i=0;i<6;i++)loaded.Add(new StockRow{来源="大邱庄现货网",类型="现",品种="方矩管",规格=i==0?"100*100*5.0*6":"100*100*5.0*6.000000",材质="Q235B",产地="天津",商家="DQZ合成商家（非真实库存）",数量="件：12；支：360",价格="合成示例",电话="13900000000，022-60000001、022-60000002;02260000001\n022-60000001 分机08",手机="13800000000；13900000000",更新时间="合成快照"});RebuildResults(true);results.SelectedIndex=all?2:0;if(!all)SupplierFoldClick(suppliers,new DataGridViewCellEventArgs(0,0));status.Text="全部为合成示例 · 电话仅演示格式，不代表真实联系人或库存；未联网。";}
}
