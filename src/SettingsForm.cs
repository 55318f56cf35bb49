/*
 * Edits the per-PC rules that map seat-number ranges to background image files, and optionally
 * submits them to a store server, without applying any background itself. The constructor loads
 * the saved configuration into `config`, shows its rules in a grid, and records serialized
 * baselines. Every edit re-reads the grid through Read and UpdateContext, which compare against
 * those baselines to decide whether the draft is unsaved. Save writes the local file, while
 * RunServerSaveAsync and RunServerReadAsync run cancellable server operations under a shared busy
 * flag that locks the editing controls. The internal Verify and Render methods drive the live
 * form, throw IOException on any mismatch, and write screenshots and result files to an output
 * folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
namespace TorvaRix.FireChanger {
    /// <summary>
    /// Window holding one editable draft in `config`, mirrored row-for-row by the grid. Each row's
    /// Tag is the matching SeatImage, so the grid and `config.Rules` must stay in the same order
    /// and count after every Read.
    /// </summary>
    sealed class SettingsForm : Form {
        /// <summary>
        /// Palette shared by the header, the owner-drawn tabs and the grid headers. Blue marks the
        /// selected tab and selected rows, and Navy marks everything inactive.
        /// </summary>
        static readonly Color Navy=Color.FromArgb(16,28,48),Blue=Color.FromArgb(23,105,210),Cyan=Color.FromArgb(24,199,217),Paper=Color.FromArgb(244,247,251),Ink=Color.FromArgb(23,37,60);
        /// <summary>
        /// Full path of the settings folder. Configuration, the image subfolder and backups all
        /// live under it.
        /// </summary>
        readonly string directory;
        /// <summary>
        /// `legacyImages` is the folder from which older image rules were read as a draft, or null.
        /// RefreshPreview falls back to it for missing files, and Save clears it once the images
        /// have been preserved.
        /// </summary>
        readonly bool managed; readonly string productDirectory; string legacyImages;
        /// <summary>
        /// Names of image files this window wrote since the last local save, compared
        /// case-insensitively. Save hands membership to Storage.PreserveLegacyImages as a predicate
        /// and then empties the set.
        /// </summary>
        readonly HashSet<string> localImageEdits=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// `baseline` is the serialized form the draft is compared with, to set `dirty`.
        /// `diskBaseline` holds the file bytes last seen on disk, or null when none existed.
        /// `imageDraftChanged` keeps the draft dirty after image-file writes even when the rule
        /// bytes match.
        /// </summary>
        bool imageDraftChanged; byte[] baseline,diskBaseline; bool serverConfirmedBaseline;bool dirty; readonly Configuration config;
        /// <summary>
        /// `busy` is true only while a server save or read is awaited, and every editing entry
        /// point returns early on it. `uncertainServerResult` changes the close-confirmation text.
        /// </summary>
        bool busy; bool uncertainServerResult;
        /// <summary>
        /// The token source exists only while a server operation runs; the cancel button and
        /// FormClosing cancel it. `setBusy` is built in the constructor because it captures local
        /// buttons.
        /// </summary>
        CancellationTokenSource saveCancellation; Action<bool> setBusy; internal UserActivity LatestActivity { get; private set; }
        /// <summary>
        /// One-line status showing the machine name, seat preview, mode and save state.
        /// UpdateContext rebuilds it.
        /// </summary>
        readonly Label context=new Label { Dock=DockStyle.Fill, TextAlign=ContentAlignment.MiddleLeft,AutoEllipsis=true };
        /// <summary>
        /// `source` lists the file locations and sits in the collapsible row. `result` shows the
        /// Display text of the latest activity.
        /// </summary>
        readonly TextBox source=new TextBox { Dock=DockStyle.Fill,ReadOnly=true,Multiline=true,ScrollBars= ScrollBars.Vertical,BorderStyle=BorderStyle.FixedSingle},result=new TextBox {Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,BorderStyle=BorderStyle.None,ScrollBars=ScrollBars.Vertical};
        /// <summary>
        /// Tabs are drawn by the DrawItem handler in the constructor, so their colors come from the
        /// palette above.
        /// </summary>
        readonly TabControl tabs=new TabControl { Dock=DockStyle.Fill, DrawMode=TabDrawMode.OwnerDrawFixed,ItemSize=new Size(190,38),SizeMode=TabSizeMode.Fixed};
        readonly ToolTip tips=new ToolTip();
        readonly PictureBox preview=new PictureBox { Dock=DockStyle.Fill,SizeMode=PictureBoxSizeMode.Zoom,BackColor=Color.White,BorderStyle=BorderStyle.FixedSingle };
        readonly Label previewName=new Label { Dock=DockStyle.Bottom,Height=48,AutoEllipsis=true };
        /// <summary>
        /// While true, UpdateContext skips parsing the grid and leaves `dirty` untouched. The Load
        /// handler clears it after the initial selection.
        /// </summary>
        bool initializing=true;
        /// <summary>
        /// The text here is replaced in the constructor with a shorter label that carries an access
        /// key.
        /// </summary>
        readonly CheckBox enabled=new CheckBox { Text="관리프로그램 배경 자동 변경 사용",AutoSize=true};
        /// <summary>
        /// Three columns are added in the constructor: start seat, end seat and the read-only file
        /// name.
        /// </summary>
        readonly DataGridView grid=new DataGridView { Dock=DockStyle.Fill,AllowUserToAddRows=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,BackgroundColor=Color.White,RowHeadersVisible=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect};
        readonly TextBox status=new TextBox { Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical};
        /// <summary>
        /// Activity history kept for the status tab and the details dialog, capped at 40 entries by
        /// SetActivity.
        /// </summary>
        readonly ServerSettings server=new ServerSettings(); readonly List<UserActivity> activities=new List<UserActivity>();
        /// <summary>
        /// Uses the application base folder as the product folder.
        /// </summary>
        internal SettingsForm(string directory,bool managed):this(directory,managed,AppDomain.CurrentDomain.BaseDirectory) {}
        /// <summary>
        /// A null `executableDirectory` falls back to the application base folder. Both folders are
        /// made absolute before anything reads them.
        /// </summary>
        internal SettingsForm(string directory,bool managed,string executableDirectory) {
            productDirectory=Path.GetFullPath(executableDirectory??AppDomain.CurrentDomain.BaseDirectory);
            // The parameter is normalized first, so the field and every later use in this
            // constructor see the absolute path.
            directory=Path.GetFullPath(directory); this.directory=directory; this.managed=managed;
            // The baseline is re-serialized from the loaded object instead of taken from the raw
            // file bytes. UpdateContext serializes the draft the same way, so an untouched draft
            // compares equal even if the file's formatting differs.
            config=Storage.LoadForEditor(directory,managed,productDirectory,out diskBaseline,out legacyImages); baseline=Storage.Bytes(config);
            // The window title carries the program version and development build. 920×610 is the
            // starting client size, and the window cannot shrink below 800×540.
            AutoScaleMode=AutoScaleMode.Font; AutoScaleDimensions=new SizeF(7F,17F); Font=new Font("맑은 고딕",9.5F); ForeColor=Ink; BackColor=Paper; Text="관리프로그램 배경 변경 · "+Program.Version+" · 빌드 "+Program.DevelopmentBuild;ClientSize=new Size(920,610);MinimumSize=new Size(800,540);StartPosition=FormStartPosition.CenterScreen;
            // Five rows from top to bottom: header 48, toolbar 30, collapsible location row 30,
            // tabs filling the rest, and the action area. The action area's 48 is raised to 94
            // further down.
            var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=5,Margin=Padding.Empty,Padding=Padding.Empty}; layout.RowStyles.Add(new RowStyle(SizeType.Absolute,48)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute,30)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute,30)); layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,48));
            var header=new Label{Dock=DockStyle.Fill,Text="  관리프로그램 배경 변경",Font=new Font(Font.FontFamily,12,FontStyle.Bold),BackColor=Navy,ForeColor=Color.White,TextAlign=ContentAlignment.MiddleLeft,Margin=Padding.Empty};
            var toolbar=new Panel{Dock=DockStyle.Fill,Padding=new Padding(12,0,12,0),Margin=Padding.Empty};
            toolbar.Controls.Add(context);
            var sourceRow=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,Padding=new Padding(12,0,12,0),Margin=Padding.Empty};
            sourceRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,80));sourceRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            // The location row starts hidden with zero height, so the tabs get that space.
            sourceRow.Controls.Add(new Label{Text="설정 출처",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft},0,0);sourceRow.Controls.Add(source,1,0);sourceRow.Visible=false; layout.RowStyles[2].Height=0;
            // Toggles the location panel between 148 pixels and hidden.
            var sourceButton=new Button{Text="저장 위치",Dock=DockStyle.Right,Width=90,FlatStyle=FlatStyle.Flat}; sourceButton.Click+= delegate{sourceRow.Visible=!sourceRow.Visible; layout.RowStyles[2].Height=sourceRow.Visible?148:0;}; toolbar.Controls.Add(sourceButton);
            source.AccessibleName="제품 폴더와 실제 설정 읽기·쓰기·이미지·백업·로그 위치";
            var editor=new Panel{Dock=DockStyle.Fill,Padding=new Padding(12,6,12,6),BackColor=Color.White,Margin=Padding.Empty}; editor.Controls.Add(result);result.AccessibleName="설정 저장 결과";
            // The legacy sentence is added only when older image rules were loaded as the draft.
            // The detail always lists the config path and the legacy path, which may be empty.
            SetActivity(new UserActivity("시작",(managed ? "ETC 관리형" : "독립") + " 설정 편집기를 열었습니다. "+(legacyImages!=null ? "기존 Fire 이미지 규칙을 초안으로 읽었습니다. 현재 자리 저장 시 원본을 보존해 복사합니다. " : "") + "배경 변경은 수행하지 않았습니다.","설정 경로: " + Storage.ConfigPath(directory) + "\r\n기존 원본 경로: " + legacyImages));
            layout.Controls.Add(header,0,0);layout.Controls.Add(toolbar,0,1);layout.Controls.Add(sourceRow,0,2);layout.Controls.Add(tabs,0,3);layout.Controls.Add(editor,0,4);
            Controls.Add(layout);
            // The selected tab is filled Blue with a 2-pixel Cyan bar along its bottom edge, other
            // tabs Navy, all with centered white text. The focus rectangle is inset 4 by 5 pixels
            // inside the tab.
            tabs.DrawItem+= delegate(object s,DrawItemEventArgs e){bool active=e.Index==tabs.SelectedIndex;using(var b=new SolidBrush(active?Blue:Navy))e.Graphics.FillRectangle(b,e.Bounds);if(active)using(var accent=new SolidBrush(Cyan))e.Graphics.FillRectangle(accent,e.Bounds.Left,e.Bounds.Bottom-2,e.Bounds.Width,2);TextRenderer.DrawText(e.Graphics,tabs.TabPages[e.Index].Text,Font,e.Bounds,Color.White,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);if(e.State.HasFlag(DrawItemState.Focus))ControlPaint.DrawFocusRectangle(e.Graphics,Rectangle.Inflate(e.Bounds,-4,-5),Color.White,active?Blue:Navy);};
            var imageTab=new TabPage("01 이미지 설정"){Padding=new Padding(12),BackColor=Paper};var stateTab=new TabPage("02 설정 상태"){Padding=new Padding(12),BackColor=Paper};tabs.TabPages.AddRange(new[]{imageTab,stateTab});
            grid.BorderStyle=BorderStyle.FixedSingle;grid.EnableHeadersVisualStyles=false;grid.ColumnHeadersDefaultCellStyle.BackColor=Navy;grid.ColumnHeadersDefaultCellStyle.ForeColor=Color.White;grid.ColumnHeadersDefaultCellStyle.SelectionBackColor=Navy;grid.ColumnHeadersHeight=34;grid.DefaultCellStyle.ForeColor=Ink;grid.DefaultCellStyle.SelectionBackColor=Blue;grid.DefaultCellStyle.SelectionForeColor=Color.White;grid.AlternatingRowsDefaultCellStyle.BackColor=Paper;grid.RowTemplate.Height=40;grid.GridColor=Color.FromArgb(221,228,238);grid.AccessibleName="좌석별 배경 이미지 규칙";
            // File names cannot be typed in, so they change only through import or replace, which
            // also put the file in place. A fill weight of 240 makes that column wider than the
            // two seat columns.
            grid.Columns.Add("Start","시작 좌석");grid.Columns.Add("End","끝 좌석");grid.Columns.Add("File","이미지 파일");grid.Columns["File"].ReadOnly=true;grid.Columns["File"].FillWeight=240;
            // The original rule object is kept as the row Tag so Read can carry its Extra values
            // into the rebuilt rule.
            foreach(var rule in config.Rules) { int index=grid.Rows.Add(rule.Start,rule.End,rule.File); grid.Rows[index].Tag=rule; }
            // Deleting rows removes only rules from the draft; image files on disk are left in
            // place. The delete action does nothing while a server operation runs.
            var imageActions=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=44,WrapContents=false};AddButton(imageActions,"이미지 추가(&A)",Import);AddButton(imageActions,"선택 교체(&P)",ReplaceSelected);AddButton(imageActions,"선택 삭제(&D)",delegate { if(busy) return; foreach(DataGridViewRow row in grid.SelectedRows) grid.Rows.Remove(row);});
            tips.SetToolTip(imageActions, "선택 편의: 1-20.jpg처럼 범위가 있는 이름은 추가 시 범위를 자동 입력합니다. 다른 이름도 사용할 수 있습니다.");
            // Grid and preview share the tab width 68 to 32.
            var split=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1};split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,68));split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,32));split.Controls.Add(grid,0,0);var previewPanel=new Panel{Dock=DockStyle.Fill,Padding=new Padding(8,0,0,0)};previewPanel.Controls.Add(preview);previewPanel.Controls.Add(previewName);split.Controls.Add(previewPanel,1,0);
            imageTab.Controls.Add(split);imageTab.Controls.Add(imageActions);imageTab.Controls.Add(new Label{Dock=DockStyle.Top,Height=44,Text="이미지 파일명은 자유롭게 사용하고, 시작·끝 좌석을 지정하세요.\r\n겹치는 범위는 저장할 수 없습니다."});
            enabled.Checked=config.Enabled; enabled.Text="자동 변경(&E)";
            enabled.Margin=new Padding(0,0,0,8);
            // The local save goes through AddButton, so a failure in Save becomes an activity
            // entry and an error box.
            var localActions=new FlowLayoutPanel{AutoSize=true,WrapContents=true,MaximumSize=new Size(720,0),Margin=new Padding(0,0,0,12)};var save=AddButton(localActions,"현재 자리 저장(&S)",Save);save.BackColor=Blue;save.ForeColor=Color.White;save.FlatAppearance.BorderColor=Blue;
            // With no accept button, Enter inside the grid or dialogs does not start a save.
            AcceptButton = null;
            // Three states: managed with the server save helper available, managed without it, and
            // independent.
            var serverHint=new Label{ AutoSize=true,MaximumSize=new Size(700,0),Margin=new Padding(0,0,0,4),Text=managed && ServerSettings.Available(directory)?"서버 저장 실행기 확인 · 연결 미확인":managed?"서버 저장 실행기 없음":"독립 실행" };
            var serverActions=new FlowLayoutPanel{AutoSize=true,Margin=new Padding(0,0,0,4)};
            // The empty action keeps AddButton's styling; the real asynchronous handler is
            // attached separately below. That handler relies on RunServerSaveAsync catching its
            // own errors.
            Button saveServer=AddButton(serverActions,"매장 서버 저장(&M)",delegate{});
            saveServer.Enabled=managed&&ServerSettings.Available(directory);tips.SetToolTip(saveServer,serverHint.Text);
            Button reloadServer=AddButton(serverActions,"서버 기준 확인(&B)",delegate{});reloadServer.Enabled=saveServer.Enabled;tips.SetToolTip(reloadServer,"사용자 확인 후 대표 서버 기준을 다시 읽습니다. 현재 초안과 이미지 파일은 바꾸지 않습니다.");
            // Hidden and disabled until setBusy(true) shows it. Cancelling only stops waiting for
            // the server.
            Button cancelSave=AddButton(serverActions,"대기 취소(&C)",delegate{ if(saveCancellation!=null) saveCancellation.Cancel(); });cancelSave.Enabled=false;cancelSave.Visible=false;
            // Called with true at the start and false at the end of each server operation. When
            // the server has an unanswered request, the save button changes into a result check
            // and the reload button stays disabled, so a second submission cannot be sent over it.
            setBusy=delegate(bool active){busy=active;saveServer.Enabled=!active && managed&&ServerSettings.Available(directory);saveServer.Text=server.HasPendingRequest?"결과 확인(&M)":"매장 서버 저장(&M)";reloadServer.Enabled=saveServer.Enabled&&!server.HasPendingRequest;cancelSave.Enabled=active;cancelSave.Visible=active;imageActions.Enabled=!active;localActions.Enabled=!active;grid.Enabled=!active;enabled.Enabled=!active;};
            // The draft factory calls Read first, so pending grid edits and validation reach
            // `config` before the server draft and its fingerprint are built.
            saveServer.Click+=async delegate{await RunServerSaveAsync(async delegate(CancellationToken token){var draft=server.PrepareDraftForSave(delegate{Read();return ServerSettings.Draft(config,directory);});return await server.SaveAsync(directory,draft,token);});};
            // Asks first, with No as the default. The reload touches neither the draft nor the
            // image files.
            reloadServer.Click+=async delegate{if(busy)return;if(MessageBox.Show("대표 서버 기준을 다시 조회할까요? 현재 초안과 이미지 파일은 유지합니다. 표시된 서버 내용을 비교한 뒤 별도로 저장하세요.",Text,MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;await RunServerReadAsync(delegate(CancellationToken token){return server.ReloadAsync(directory,token);});};
            // Every grid or checkbox change re-runs UpdateContext, which re-reads the whole grid.
            // An invalid cell therefore shows as unsaved with an unrecognized seat until it is
            // fixed.
            Load+=delegate{InitializeSelections();initializing=false;UpdateContext();};enabled.CheckedChanged+=delegate{UpdateContext();};grid.CellValueChanged+=delegate{UpdateContext();};grid.RowsAdded+=delegate{UpdateContext();};grid.RowsRemoved+=delegate{UpdateContext();};
            // On close, the server helper, tooltips and the current preview bitmap are disposed.
            grid.SelectionChanged+=delegate{RefreshPreview();};grid.CellValueChanged+=delegate{RefreshPreview();};FormClosed+=delegate{server.Dispose();tips.Dispose();preview.Image?.Dispose();};
            // Closing during a server operation is refused and the wait is cancelled, so the user
            // must close again after the outcome is shown. Otherwise the draft is re-checked, and
            // unsaved edits or an unanswered server request require a confirmation defaulting to
            // No.
            FormClosing+=delegate(object s,FormClosingEventArgs e){if(busy){e.Cancel=true;if(saveCancellation!=null)saveCancellation.Cancel();SetResult("대기 종료 요청 · 결과를 확인한 뒤 다시 닫아주세요.");return;}UpdateContext();if((dirty||server.HasPendingRequest)&&MessageBox.Show(CloseDraftMessage(managed,uncertainServerResult,dirty),Text,MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)e.Cancel=true;};
            tips.SetToolTip(save,"현재 PC의 설정 파일을 저장합니다. 배경 적용과 서버 저장은 별도입니다.");save.BackColor=Blue;save.ForeColor=Color.White;save.FlatAppearance.BorderColor=Blue;
            tips.SetToolTip(saveServer,managed?"매장 서버 설정을 저장합니다. 자리 수신·배경 표시는 별도 확인입니다.":"ETC 연동 실행에서 사용할 수 있습니다.");
            // The checkbox is first docked into the toolbar and then moved into the action table
            // below. Adding a control to a new parent removes it from the old one.
            enabled.AutoSize=false; enabled.Dock=DockStyle.Right; enabled.Width=145; enabled.Margin=Padding.Empty; toolbar.Controls.Add(enabled); enabled.BringToFront();
            var actions=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,RowCount=1,Margin=Padding.Empty};actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,145));actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,90));
            // Context, checkbox and location button are re-parented into a three-column table:
            // context fills, with 145 and 90 pixels for the others. The bottom area is enlarged to
            // 94 pixels to fit the save buttons above the result box.
            enabled.Dock=DockStyle.Fill;sourceButton.Dock=DockStyle.Fill;actions.Controls.Add(context,0,0);actions.Controls.Add(enabled,1,0);actions.Controls.Add(sourceButton,2,0);toolbar.Controls.Add(actions);layout.RowStyles[4].Height=94;
            var saveActions=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false,Margin=Padding.Empty,Padding=Padding.Empty};
            // These settings replace the wrapping and margins given earlier, so local buttons,
            // server buttons and the hint sit on one line.
            localActions.Margin=Padding.Empty;localActions.MaximumSize=Size.Empty;localActions.WrapContents=false;serverActions.Margin=Padding.Empty;serverHint.MaximumSize=Size.Empty;serverHint.Margin=new Padding(0,10,0,0);
            saveActions.Controls.Add(localActions);saveActions.Controls.Add(serverActions);saveActions.Controls.Add(serverHint);
            // `result` moves from the editor panel into the lower row, under a 42-pixel button
            // strip.
            var editorLayout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,Margin=Padding.Empty};editorLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,42));editorLayout.RowStyles.Add(new RowStyle(SizeType.Percent,100));editorLayout.Controls.Add(saveActions,0,0);editorLayout.Controls.Add(result,0,1);editor.Controls.Add(editorLayout);
            // The details dialog shows every retained activity with its technical detail, oldest
            // first, separated by blank lines.
            status.Font=new Font("맑은 고딕",9F);status.BackColor=Color.White;status.ForeColor=Ink;status.AccessibleName="설정 정보와 저장 결과";var stateActions=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=44,WrapContents=false};AddButton(stateActions,"상태 새로고침(&R)",RefreshStatus);AddButton(stateActions,"로컬 기준 비교(&L)",ReviewLocalBaseline);AddButton(stateActions,"자세히 보기(&D)",delegate{using(var form=new Form{Text="작업 자세히 보기",StartPosition=FormStartPosition.CenterParent,Size=new Size(740,480),MinimizeBox=false}){form.Controls.Add(new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Both,WordWrap=false,Text=string.Join("\r\n\r\n",activities.Select(delegate(UserActivity a){return a.Display+"\r\n"+a.DetailDisplay;})),AccessibleName="기술 상세: 확인 시각, 원본 응답과 요청번호"});form.ShowDialog(this);}});stateTab.Controls.Add(status);stateTab.Controls.Add(stateActions);RefreshStatus();
        }
        /// <summary>
        /// Runs one server save or result check. The outcome counts as terminal only when no
        /// request is pending and the status is "saved" or "nochange". In that case the draft is
        /// re-read, and if its fingerprint matches the submitted one, it becomes the new baseline,
        /// so `dirty` clears while `diskBaseline` stays on the local file. An exception after a
        /// terminal reply leaves the result certain; otherwise uncertainty follows the
        /// pending-request state. Cancellation always marks it uncertain. The finally block unlocks
        /// the form in every path.
        /// </summary>
        internal async Task RunServerSaveAsync(Func<CancellationToken,Task<string>> operation){if(busy)return;bool terminalReplyObserved=false;saveCancellation=new CancellationTokenSource();setBusy(true);SetActivity(new UserActivity("요청",server.HasPendingRequest?"기존 서버 저장 결과 조회를 요청했습니다. 새 저장을 보내지 않으며 실제 PC 적용은 미확인입니다.":"매장 서버 저장 처리를 요청했습니다. 인증과 접수·저장 결과는 아직 미확인입니다. 대기 취소는 서버 변경을 되돌리지 않습니다.",null));try{string details=await operation(saveCancellation.Token);uncertainServerResult=server.HasPendingRequest;terminalReplyObserved=!server.HasPendingRequest&&(server.LastStatus=="saved"||server.LastStatus=="nochange");if(server.LastStatus=="saved"||server.LastStatus=="nochange"){try{Read();if(ServerSettings.ConfirmsSameDraft(server.LastStatus,server.HasPendingRequest,server.SubmittedDraftFingerprint,ServerSettings.DraftFingerprint(ServerSettings.Draft(config,directory)))){baseline=Storage.Bytes(config);imageDraftChanged=false;serverConfirmedBaseline=true;UpdateContext();}}catch(Exception reloadError){details+="\r\n서버 응답은 확인됨 · 초안/화면 확인 필요: "+reloadError.GetType().Name;}}SetActivity(UserActivity.Server(server.LastStatus,server.HasPendingRequest,server.LastReply,ServerDetail(details)));}catch(OperationCanceledException ex){uncertainServerResult=true;SetActivity(new UserActivity("취소","응답 대기를 취소했습니다. 서버 저장 여부는 미확인이며 초안은 유지됩니다. 기존 요청이 있으면 결과 확인으로 조회하세요.",ServerDetail(ex.ToString())));}catch(ServerSettings.SaveResultException ex){uncertainServerResult=ex.Uncertain;SetActivity(ex.Uncertain?UserActivity.Server(server.LastStatus,true,server.LastReply,ServerDetail(ex.ToString())):UserActivity.Failure("서버 저장 확인",ex,false));}catch(Exception ex){ if(terminalReplyObserved){uncertainServerResult=false;SetActivity(new UserActivity("확인대기","서버 저장 응답은 확인했습니다. 저장 후 화면 처리를 확인하세요.",ex.GetType().Name));} else {uncertainServerResult=server.HasPendingRequest;UserActivity failure=UserActivity.Failure("서버 저장 확인",ex,server.HasPendingRequest);SetActivity(new UserActivity(failure.State,failure.Message,ServerDetail(ex.ToString())));}}finally{saveCancellation.Dispose();saveCancellation=null;setBusy(false);UpdateContext();}}
        /// <summary>
        /// Re-reads the server reference using the same busy flag and token source as a save, so
        /// the two cannot overlap. It never changes the baselines or the draft. A cancelled or
        /// failed read leaves `uncertainServerResult` as it was.
        /// </summary>
        internal async Task RunServerReadAsync(Func<CancellationToken,Task<string>> operation){if(busy)return;saveCancellation=new CancellationTokenSource();setBusy(true);SetActivity(new UserActivity("요청","대표 서버 기준 조회를 요청했습니다. 아직 응답은 미확인입니다. 초안과 로컬 이미지 파일은 유지합니다.",null));try{string details=await operation(saveCancellation.Token);uncertainServerResult=false;SetActivity(new UserActivity("완료","응답을 조회해 대표 서버 기준을 확인했습니다. 새 저장과 PC 적용은 수행하지 않았으며 초안과 이미지는 유지합니다.",details));}catch(OperationCanceledException ex){SetActivity(new UserActivity("취소","서버 기준 조회 대기를 취소했습니다. 조회 결과는 미확인이고 초안과 로컬 파일은 그대로입니다.",ex.ToString()));}catch(Exception ex){SetActivity(UserActivity.Failure("서버 기준 조회",ex,false));}finally{saveCancellation.Dispose();saveCancellation=null;setBusy(false);UpdateContext();RefreshStatus();}}
        /// <summary>
        /// Ctrl+S is handled here so it works from any focused control, including the grid.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg,Keys keyData){
            // The key is swallowed while busy. A failing Save is recorded and shown, and the key
            // is reported as handled in every case.
            if(keyData==(Keys.Control|Keys.S)){if(busy){return true;}try{Save();}catch(Exception ex){SetActivity(UserActivity.Failure("현재 자리 저장",ex,false));MessageBox.Show(LatestActivity.Display,Text);}return true;}
            return base.ProcessCmdKey(ref msg,keyData);
        }
        /// <summary>
        /// Builds the technical detail: original and last-seen request numbers, the last status,
        /// when this PC saw the reply ("unconfirmed" when never), and the last server details.
        /// </summary>
        string ServerDetail(string message){return message+"\r\n원 요청번호: "+server.PendingRequestId+"\r\n마지막 확인한 응답 요청번호: "+server.LastRequestId+"\r\n마지막 작업 상태: "+server.LastStatus+"\r\n마지막 응답 조회 시각(이 PC): "+(server.LastReplyObservedAt.HasValue?UserActivity.DetailTime(server.LastReplyObservedAt.Value):"미확인")+"\r\n서버의 실제 처리 완료 시각: 미확인\r\n마지막 확인한 서버 결과: "+server.LastServerDetails;}
        /// <summary>
        /// Keeps at most 40 entries: adding a 41st drops the oldest. Each call also refreshes the
        /// status tab.
        /// </summary>
        void SetActivity(UserActivity activity){LatestActivity=activity;activities.Add(activity);if(activities.Count>40)activities.RemoveAt(0);result.Text=activity.Display;RefreshStatus();}
        /// <summary>
        /// Derives the activity state from the message text: a message containing the word for
        /// "done" is complete, one containing "request" is a request, and anything else is in
        /// progress. The local-save message therefore records as complete.
        /// </summary>
        void SetResult(string message){string state=message.Contains("완료")?"완료":message.Contains("요청")?"요청":"진행";SetActivity(new UserActivity(state,Program.UserMessage(message),message));}
        /// <summary>
        /// Every button built here reports exceptions from its action as a failure activity plus an
        /// error box, instead of letting them reach the message loop. That is why Import and
        /// ReplaceSelected simply throw.
        /// </summary>
        Button AddButton(Control parent,string text,Action action){var button=new Button{Text=text,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,MinimumSize=new Size(112,34),Padding=new Padding(10,4,10,4),Margin=new Padding(0,0,8,0),FlatStyle=FlatStyle.Flat,BackColor=Color.White,ForeColor=Ink};button.FlatAppearance.BorderColor=Color.FromArgb(198,210,227);button.Click+= delegate { try{ action(); } catch(Exception ex){ SetActivity(UserActivity.Failure("설정 작업",ex,false)); MessageBox.Show(LatestActivity.Display,Text,MessageBoxButtons.OK,MessageBoxIcon.Error);} }; parent.Controls.Add(button); return button;}
        /// <summary>
        /// Starts on the image tab with the first row's first cell current, so the preview shows
        /// that row's image.
        /// </summary>
        void InitializeSelections() {tabs.SelectedIndex=0;if(grid.Rows.Count>0)grid.CurrentCell=grid.Rows[0].Cells[0];RefreshPreview();}
        /// <summary>
        /// Checks the live form against a prepared configuration whose seat 1 maps to "배경A.jpg". It
        /// toggles the checkbox to confirm the unsaved marker appears and clears on revert. It then
        /// sends Ctrl+S, which performs a real local save into `directory`. In independent mode the
        /// server save button must be disabled.
        /// </summary>
        internal void VerifySelections(){if(tabs.TabCount!=2||!enabled.Visible)throw new IOException("공통 작업 화면 구성 검증 실패");RefreshPreview();if(preview.Image==null||!previewName.Text.Contains("배경A.jpg")||config.Select(1)!="배경A.jpg")throw new IOException("임의 이미지 이름 범위 선택·미리보기 검증 실패");bool old=enabled.Checked;enabled.Checked=!old;if(!dirty||!context.Text.Contains("미저장"))throw new IOException("미저장 상태 표시 검증 실패");enabled.Checked=old;if(dirty)throw new IOException("초안 원복 상태 검증 실패");Message noHandle=new Message();if(!ProcessCmdKey(ref noHandle,Keys.Control|Keys.S)||!result.Text.Contains("현재 자리 저장 완료"))throw new IOException("키보드 로컬 저장 검증 실패");if(!managed&&Descendants(this).OfType<Button>().Single(b=>b.Text.StartsWith("매장 서버 저장")).Enabled)throw new IOException("독립 서버 버튼 차단 검증 실패");}
        /// <summary>
        /// Depth-first walk yielding each control before its children, across the whole control
        /// tree.
        /// </summary>
        static IEnumerable<Control> Descendants(Control parent){foreach(Control child in parent.Controls){yield return child;foreach(Control grandchild in Descendants(child))yield return grandchild;}}
        /// <summary>
        /// Runs the recovery and settings-only checks, then captures every tab at normal size,
        /// scrolled to row 30 when more than 30 rows exist, and at 784×501. Scaling is simulated
        /// next: Scale receives the ratio to the previous step (1.25, then 1.5/1.25 = 1.2), while
        /// fonts, tab size, header and row heights are recomputed from the 100% values. For
        /// example, 190×1.25 gives 237-pixel-wide tabs.
        /// </summary>
        internal void RenderSmoke(string output){VerifySaveRecovery(output);VerifySettingsOnly(output);RefreshPreview();Size original=ClientSize;CaptureTabs(output,"100");if(grid.Rows.Count>30){tabs.SelectedIndex=0;grid.FirstDisplayedScrollingRowIndex=30;Application.DoEvents();CaptureImage(output,"FireChanger-scroll.png");grid.FirstDisplayedScrollingRowIndex=0;}ClientSize=new Size(784,501);Application.DoEvents();CaptureTabs(output,"minimum");tabs.SelectedIndex=1;tabs.TabPages[1].AutoScrollPosition=new Point(0,600);Application.DoEvents();CaptureImage(output,"FireChanger-minimum-scroll.png");tabs.TabPages[1].AutoScrollPosition=Point.Empty;ClientSize=original;AutoScaleMode=AutoScaleMode.None;var original100=Descendants(this).ToDictionary(c=>c,c=>new{Family=c.Font.FontFamily,Size=c.Font.Size,Style=c.Font.Style});float previous=1F;foreach(float scale in new[]{1.25F,1.5F}){Font=new Font(Font.FontFamily,9.5F*scale);Scale(new SizeF(scale/previous,scale/previous));previous=scale;foreach(var pair in original100)pair.Key.Font=new Font(pair.Value.Family,pair.Value.Size*scale,pair.Value.Style);tabs.ItemSize=new Size((int)(190F*scale),(int)(38F*scale));grid.ColumnHeadersHeight=(int)(34F*scale);foreach(DataGridViewRow row in grid.Rows)row.Height=(int)(40F*scale);ClientSize=new Size((int)(original.Width*scale),(int)(original.Height*scale));Application.DoEvents();CaptureTabs(output,(scale*100).ToString("0"));}File.WriteAllText(Path.Combine(output,"GUI-CHECKS.txt"),"PASS initial selection, dirty/revert, Ctrl+S isolated local save, independent server disabled, 40-row scrolling, minimum-size and 125/150% font/layout simulation. Actual monitor DPI transition and native display require field confirmation.");}
        /// <summary>
        /// Starts a server save whose operation never completes unless cancelled, then checks that
        /// Ctrl+S changes nothing and that editing controls are locked. The cancel button is
        /// clicked and messages are pumped for at most 3000 ms until the save finishes. The failing
        /// operation completes synchronously, so GetResult does not block the UI thread. The
        /// checkbox is finally restored, and the draft must no longer be unsaved.
        /// </summary>
        void VerifySaveRecovery(string output){bool oldEnabled=enabled.Checked;enabled.Checked=!oldEnabled;Button cancel=Descendants(this).OfType<Button>().Single(b=>b.Text.Contains("취소(&C)"));Button save=Descendants(this).OfType<Button>().Single(b=>b.Text.StartsWith("현재 자리 저장"));var pending=new TaskCompletionSource<string>();Task task=RunServerSaveAsync(delegate(CancellationToken token){return ServerSettings.Bounded(pending.Task,Timeout.Infinite,token);});string before=result.Text;Message noHandle=new Message();ProcessCmdKey(ref noHandle,Keys.Control|Keys.S);if(result.Text!=before||!dirty)throw new IOException("저장 대기 단축키 차단 검증 실패");if(!busy||grid.Enabled||Descendants(this).OfType<Button>().Any(b=>(b.Text.StartsWith("이미지 추가")||b.Text.StartsWith("선택 삭제")||b.Text.StartsWith("선택 교체"))&&b.Enabled)||save.Enabled||!cancel.Enabled||!dirty)throw new IOException("저장 대기 입력 경계 검증 실패");tabs.SelectedIndex=1;Application.DoEvents();CaptureImage(output,"FireChanger-save-pending.png");cancel.PerformClick();var wait=Stopwatch.StartNew();while(!task.IsCompleted&&wait.ElapsedMilliseconds<3000){Application.DoEvents();Thread.Sleep(10);}if(!task.IsCompleted||busy||!grid.Enabled||!save.Enabled||cancel.Enabled||!dirty||!uncertainServerResult||!result.Text.Contains("미확인"))throw new IOException("저장 취소 복구 검증 실패");RunServerSaveAsync(delegate(CancellationToken token){return Task.FromException<string>(new IOException("검증용 연결 종료"));}).GetAwaiter().GetResult();if(busy||!grid.Enabled||!dirty||!result.Text.Contains("미완료"))throw new IOException("저장 실패 복구 검증 실패");enabled.Checked=oldEnabled;if(dirty)throw new IOException("검증 초안 원복 실패");foreach(Control c in Descendants(this))if(c.Text.Contains("SuperFlag")||c.Text.Contains("DsShot")||(c.AccessibleDescription?.Contains("실행 조건")??false))throw new IOException("내부 조건 UI 노출 검증 실패");File.WriteAllText(Path.Combine(output,"SERVER-RECOVERY-CHECKS.txt"),"PASS mocked pending save, blocked local save/control shortcuts, cancel button, unknown result, draft preservation, failure input restoration; no actual server process started.");}
        /// <summary>
        /// For each tab: select it, let layout run, reject zero-size key controls or a result box
        /// under 20 pixels high, and reject any visible button not fully inside the client area
        /// before saving a screenshot.
        /// </summary>
        void CaptureTabs(string output,string scale){for(int i=0;i<tabs.TabPages.Count;i++){tabs.SelectedIndex=i;Application.DoEvents();if(tabs.Width<=0||tabs.Height<=0||result.Width<=0||result.Height<20||source.Width<=0)throw new IOException("설정창 레이아웃 크기 오류");foreach(var button in Descendants(this).OfType<Button>().Where(b=>b.Visible))if(!ClientRectangle.Contains(RectangleToClient(button.RectangleToScreen(button.ClientRectangle))))throw new IOException("작업 버튼 화면 밖 잘림: "+button.Text);CaptureImage(output,"FireChanger-"+scale+"-tab"+(i+1)+".png");}}
        /// <summary>
        /// Renders the whole window, frame included, at its current outer size.
        /// </summary>
        void CaptureImage(string output,string name){using(Bitmap image=new Bitmap(Width,Height)){DrawToBitmap(image,new Rectangle(0,0,Width,Height));image.Save(Path.Combine(output,name));}}
        /// <summary>
        /// Commits any cell still being edited, then builds a fresh configuration from the grid. An
        /// empty cell converts to 0, and non-numeric text throws. Validate runs before `config` is
        /// touched, so an invalid grid leaves the previous draft intact. After copying, each row is
        /// re-tagged with its new rule so Extra values survive the next read.
        /// </summary>
        void Read(){grid.EndEdit();var parsed=new Configuration{Enabled=enabled.Checked};parsed.GetoImages=config.GetoImages;foreach(DataGridViewRow row in grid.Rows)parsed.Rules.Add(new SeatImage{Start=Convert.ToInt32(row.Cells[0].Value),End=Convert.ToInt32(row.Cells[1].Value),File=Convert.ToString(row.Cells[2].Value),Extra=new Dictionary<string,object>((row.Tag as SeatImage)?.Extra??new Dictionary<string,object>())});parsed.Validate();config.Enabled=parsed.Enabled;config.GetoImages=parsed.GetoImages;config.Rules=parsed.Rules;for(int row=0;row<grid.Rows.Count;row++)grid.Rows[row].Tag=config.Rules[row];}
        /// <summary>
        /// Unsaved means image files were changed or the serialized draft differs from `baseline`.
        /// A grid that cannot be read counts as unsaved and shows the seat as unrecognized. When
        /// saved, the text says whether the server confirmed the draft, whether no saved file
        /// exists yet (`diskBaseline` null), or whether the local file matches.
        /// </summary>
        void UpdateContext(){bool valid=true;if(!initializing){try{ Read(); dirty=imageDraftChanged||!Storage.Bytes(config).SequenceEqual(baseline); } catch{ dirty=true; valid=false; }}int seat;string ignored;context.Text=Environment.MachineName+" · "+(valid&&Configuration.TrySeat(Environment.MachineName,out seat,out ignored)?Configuration.SeatPreview(config,Environment.MachineName):"자리 미인식")+" · "+(managed?"ETC 연동":"독립")+" · "+(dirty?"현재 자리 미저장":(serverConfirmedBaseline?"서버 확인 기준과 동일 · 현재 자리 저장 별도":(diskBaseline==null?"아직 저장된 설정 없음":"현재 자리 저장됨")));tips.SetToolTip(context,context.Text);}
        /// <summary>
        /// The first sentence depends on whether there are draft edits or only an unanswered server
        /// request. Managed mode adds that completed server saves stay. Managed mode with an
        /// uncertain result also warns that the result-check state will be lost.
        /// </summary>
        internal static string CloseDraftMessage(bool managed,bool uncertainServerResult,bool hasDraftChanges=true){string message=(hasDraftChanges?"현재 자리(로컬)에 저장하지 않은 설정 초안을 버리고 닫을까요?\r\n가져온 이미지 파일은 남습니다.":"기존 서버 저장 결과가 확인되지 않았습니다. 이 창의 결과 조회 상태를 남기지 않고 닫을까요?");if(managed)message+="\r\n이미 완료된 매장 서버 저장은 유지됩니다.";if(managed&&uncertainServerResult)message+="\r\n서버 저장 결과는 미확인입니다. 닫으면 이 창의 결과 조회 상태가 사라집니다.";return message;}
        /// <summary>
        /// Validates, writes the local configuration and image files, then makes the written bytes
        /// the new reference.
        /// </summary>
        void Save(){
            // Throws on an invalid grid before anything is written.
            Read();
            // Passes the last seen disk bytes, the mode and 3000 to SaveChecked. The delegate runs
            // inside that call to copy legacy images not replaced in this session and to check
            // that every referenced image is usable.
            byte[] saved=Storage.SaveChecked(directory,config,diskBaseline,managed,3000,delegate{
                Storage.PreserveLegacyImages(directory,config,legacyImages,delegate(string name){return localImageEdits.Contains(name);});
                Storage.ValidateImages(directory,config);
            });
            // After a successful save the draft's images live in the settings folder, so the
            // legacy folder is no longer consulted.
            legacyImages=null; localImageEdits.Clear();
            // Both baselines become the saved bytes, which clears `dirty`. A later server
            // confirmation must be earned again.
            baseline=saved; diskBaseline=saved; imageDraftChanged=false; serverConfirmedBaseline=false; UpdateContext(); SetResult("현재 자리 저장 완료 · 배경 적용과 매장 서버 저장은 별도입니다.");
        }
        /// <summary>
        /// One line per rule, for example "1~20 · a.jpg", after the on/off line.
        /// </summary>
        string Summary(Configuration value){return "자동 변경: "+(value.Enabled?"켜짐":"꺼짐")+"\r\n"+string.Join("\r\n",value.Rules.Select(r=>r.Start+"~"+r.End+" · "+r.File));}
        /// <summary>
        /// Compares the file now on disk with the bytes last seen. When they match, it only reports
        /// that. Otherwise a side-by-side dialog offers to adopt the disk file as the new reference
        /// while keeping the draft. Enter and Escape both choose cancel. Read runs first so an
        /// invalid grid stops here.
        /// </summary>
        void ReviewLocalBaseline(){if(busy)return;Read();byte[] observed;Configuration disk=Storage.Load(directory,out observed);if(observed==null)throw new IOException("비교할 현재 자리 설정 파일이 없습니다. 초안은 유지됩니다.");if(diskBaseline!=null&&diskBaseline.SequenceEqual(observed)){SetResult("현재 자리 파일의 기준이 같습니다. 초안과 이미지는 유지됩니다.");return;}using(Form dialog=new Form{Text="현재 자리 설정 비교 · 초안 유지",StartPosition=FormStartPosition.CenterParent,Size=new Size(820,480),MinimizeBox=false,MaximizeBox=false}){var table=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=2};table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));table.RowStyles.Add(new RowStyle(SizeType.Absolute,32));table.RowStyles.Add(new RowStyle(SizeType.Percent,100));table.Controls.Add(new Label{Text="디스크에 저장된 설정",Dock=DockStyle.Fill},0,0);table.Controls.Add(new Label{Text="현재 편집 초안 · 그대로 유지",Dock=DockStyle.Fill},1,0);table.Controls.Add(new TextBox{Text=Summary(disk),Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill},0,1);table.Controls.Add(new TextBox{Text=Summary(config),Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill},1,1);var actions=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=46};var use=new Button{Text="초안을 유지하고 새 기준 사용",AutoSize=true,DialogResult=DialogResult.OK};var cancel=new Button{Text="취소",AutoSize=true,DialogResult=DialogResult.Cancel};actions.Controls.Add(use);actions.Controls.Add(cancel);dialog.Controls.Add(table);dialog.Controls.Add(actions);dialog.AcceptButton=cancel;dialog.CancelButton=cancel;if(dialog.ShowDialog(this)!=DialogResult.OK)return;}UseLocalBaseline(observed);SetResult("새 기준 확인 · 초안과 이미지는 유지되며 현재 자리 저장을 눌러 변경 내용을 반영하세요.");}
        /// <summary>
        /// Adopts `observed` as the reference: the baseline is its re-serialized form, so
        /// comparisons stay consistent with UpdateContext. `diskBaseline` is a copy of the raw
        /// bytes for SaveChecked. Extension data from the disk file is merged into the draft, and
        /// rows are re-tagged. Draft edits remain, so it usually stays unsaved.
        /// </summary>
        internal void UseLocalBaseline(byte[] observed){var observedConfig=Storage.ParseBytes(observed);var observedBaseline=Storage.Bytes(observedConfig);Read();config.PreserveExtensionsFrom(observedConfig);for(int row=0;row<grid.Rows.Count;row++)grid.Rows[row].Tag=config.Rules[row];baseline=observedBaseline;diskBaseline=(byte[])observed.Clone();serverConfirmedBaseline=false;UpdateContext();}
        /// <summary>
        /// Each chosen file must be at most 8 MiB (8,388,608 bytes), pass the image check and have
        /// a valid name. A same-named file with identical bytes is reused without rewriting, while
        /// a different one stops the import. A row is added only if no row already names the file,
        /// case-insensitively. A name like "1-20.jpg" fills seats 1 to 20; any other shape, such as
        /// "a-b-c.jpg", gets 1 to 999. Files handled before a failing one stay written and listed.
        /// </summary>
        void Import(){if(busy)return;using(var dialog=new OpenFileDialog{Filter="이미지|*.jpg;*.jpeg;*.png;*.bmp",Multiselect=true})if(dialog.ShowDialog(this)==DialogResult.OK){string dir=Path.Combine(directory,"Fire");Storage.Safe(dir);Directory.CreateDirectory(dir);foreach(string file in dialog.FileNames){var info=new FileInfo(file);if(info.Length>8*1024*1024)throw new IOException("이미지 파일 크기 제한 초과");byte[] bytes=File.ReadAllBytes(file);ApplyEngine.Jpeg(bytes);string name=Path.GetFileName(file);if(!Configuration.ValidFile(name))throw new IOException("이미지 파일명을 확인하세요.");string target=Path.Combine(dir,name);if(File.Exists(target)&&!File.ReadAllBytes(target).SequenceEqual(bytes))throw new IOException("같은 이름의 다른 이미지가 있습니다. 파일 이름을 바꿔서 추가하세요: "+name);if(!File.Exists(target)) {Storage.Atomic(target,bytes);imageDraftChanged=true;localImageEdits.Add(name);}if(!grid.Rows.Cast<DataGridViewRow>().Any(row=>string.Equals(Convert.ToString(row.Cells[2].Value),name,StringComparison.OrdinalIgnoreCase))) {string[] parts=Path.GetFileNameWithoutExtension(name).Split('-');int start=1;int end=999;int parsedStart;int parsedEnd;if(parts.Length==2&&int.TryParse(parts[0],out parsedStart)&&int.TryParse(parts[1],out parsedEnd)) {start=parsedStart;end=parsedEnd;}grid.Rows.Add(start,end,name);}}}
        }
        /// <summary>
        /// Shows the current row's image, looking in the settings image folder first and then the
        /// legacy folder. The decoded image is copied into a new Bitmap so the memory stream can be
        /// closed. Read and decode errors are shown in the label rather than thrown.
        /// </summary>
        void RefreshPreview(){string name=grid.CurrentRow==null?null:Convert.ToString(grid.CurrentRow.Cells[2].Value);if(preview.Image!=null)preview.Image.Dispose();preview.Image=null;previewName.Text=name??"이미지를 선택하세요.";if(!Configuration.ValidFile(name))return;string path=Path.Combine(directory,"Fire",name);if(!File.Exists(path)&&legacyImages!=null)path=Path.Combine(legacyImages,name);try{if(!File.Exists(path)){previewName.Text=name+"\r\n원본 파일 확인 필요";return;}using(var stream=new MemoryStream(Storage.ReadImage(path)))using(var source=Image.FromStream(stream))preview.Image=new Bitmap(source);}catch(Exception ex){previewName.Text="미리보기 불가 · "+Program.UserMessage(ex.Message);}}
        /// <summary>
        /// Keeps the row's file name and swaps only the file content, so the rule itself does not
        /// change. The draft is marked unsaved through `imageDraftChanged`.
        /// </summary>
        void ReplaceSelected(){if(busy||grid.CurrentRow==null)return;string name=Convert.ToString(grid.CurrentRow.Cells[2].Value);using(var dialog=new OpenFileDialog{Filter="이미지|*.jpg;*.jpeg;*.png;*.bmp"})if(dialog.ShowDialog(this)==DialogResult.OK){if(new FileInfo(dialog.FileName).Length>8*1024*1024)throw new IOException("이미지 크기 제한 초과");ReplaceImage(directory,name,File.ReadAllBytes(dialog.FileName));localImageEdits.Add(name);imageDraftChanged=true;UpdateContext();RefreshPreview();SetResult("선택 이미지 교체 완료 · 원본 백업 보존 · 현재 자리/서버 저장을 별도로 완료하세요.");}}
        /// <summary>
        /// An existing file is first copied to the backup folder under its content hash plus the
        /// original extension. An identical backup is reused, and the copy is re-read and compared
        /// before the target is overwritten. A failed backup therefore leaves the target untouched.
        /// </summary>
        internal static void ReplaceImage(string directory,string name,byte[] bytes){if(!Configuration.ValidFile(name))throw new IOException("이미지 파일명 확인 필요");ApplyEngine.Jpeg(bytes);string target=Path.Combine(directory,"Fire",name);Storage.Safe(target);Directory.CreateDirectory(Path.GetDirectoryName(target));if(File.Exists(target)){byte[] original=File.ReadAllBytes(target);string backups=Path.Combine(directory,"Backup","Images");Storage.Safe(backups);Directory.CreateDirectory(backups);string backup=Path.Combine(backups,ApplyEngine.Hash(original)+Path.GetExtension(name));if(!File.Exists(backup))Storage.Atomic(backup,original);if(!File.ReadAllBytes(backup).SequenceEqual(original))throw new IOException("교체 원본 백업 검증 실패");}Storage.Atomic(target,bytes);}
        /// <summary>
        /// Fixed description of the current settings for the status tab, including the seat preview
        /// for `computer` and the on/off state.
        /// </summary>
        internal static string SettingsStatus(Configuration configuration,string computer,string folder,bool managed=false){return "설정 정보\r\n실행 모드: "+(managed?"ETC 관리형":"독립")+"\r\n자체 설정: FireChanger.json · 현재 자리 저장 대상\r\n컴퓨터: "+computer+"\r\n자리 미리보기: "+Configuration.SeatPreview(configuration,computer)+"\r\n자동 변경 설정: "+(configuration.Enabled?"켜짐":"꺼짐")+"\r\n저장 위치는 상단 저장 위치 버튼과 자세히 보기에서 확인할 수 있습니다.\r\n\r\n설정창은 이미지 편집·미리보기·설정 저장만 수행합니다.\r\n배경 적용과 관리프로그램 감지는 설정창을 닫고 일반 실행할 때 수행합니다.\r\n실행 결과는 프로그램 옆 FireChanger.log에 별도로 기록합니다.";}
        /// <summary>
        /// Fails if any button mentions applying the background, or if the status and result areas
        /// lack their settings-only wording. It then writes a pass note.
        /// </summary>
        void VerifySettingsOnly(string output){if(Descendants(this).OfType<Button>().Any(b=>b.Text.Contains("배경 적용")))throw new IOException("설정 화면 실행 기능 분리 검증 실패");RefreshStatus();if(!status.Text.Contains("설정창은 이미지 편집")||!result.AccessibleName.Contains("설정 저장"))throw new IOException("설정 결과 분리 검증 실패");File.WriteAllText(Path.Combine(output,"SETTINGS-ONLY-CHECKS.txt"),"PASS settings-only actions/status; no background apply button or runtime-log display. Opening/editing/preview/save must never invoke vendor detection.");}
        /// <summary>
        /// Rebuilds the location text and the status tab, showing activity rows relative to one
        /// shared timestamp so their ages are consistent.
        /// </summary>
        void RefreshStatus(){var now=DateTimeOffset.UtcNow;source.Text=LocationSummary(productDirectory,directory,managed,diskBaseline!=null,legacyImages);tips.SetToolTip(source,source.Text);status.Text=SettingsStatus(config,Environment.MachineName,directory,managed)+"\r\n\r\n"+UserActivity.Header(now)+"\r\n"+string.Join("\r\n",activities.Select(a=>a.Row(now)));}
        /// <summary>
        /// The "read" line shows the config file when a saved baseline exists, otherwise the legacy
        /// folder, otherwise a new draft. The log and watch file sit in the product folder, and the
        /// watch file name includes the current Windows session id.
        /// </summary>
        internal static string LocationSummary(string product,string settings,bool managed,bool hasSavedBaseline,string legacy){product=Path.GetFullPath(product);settings=Path.GetFullPath(settings);string read=hasSavedBaseline?Storage.ConfigPath(settings):legacy!=null?"기존 이미지 규칙 초안 · "+legacy:"새 설정 초안 · 아직 저장된 JSON 없음";return "실행 모드: "+(managed?"ETC 관리형":"독립")+"\r\n제품 폴더: "+product+"\r\n읽은 설정: "+read+"\r\n저장할 설정: "+Storage.ConfigPath(settings)+"\r\n이미지: "+Path.Combine(settings,"Fire")+(legacy==null?"":" · 없는 이미지만 기존 원본에서 읽기: "+legacy)+"\r\n백업: "+Path.Combine(settings,"Backup")+"\r\n실행 로그(고정): "+Path.Combine(product,"FireChanger.log")+"\r\n작업 상태(고정): "+Path.Combine(product,"FireChanger-watch-"+Process.GetCurrentProcess().SessionId+".json");}
    }
}
