/*
 * Runs a WinForms window for entering or importing capital-asset sales, reviewing them in a grid
 * and a per-box summary, and saving them as an XML project or exporting them as CSV or PDF. The
 * form holds one ProjectFile plus a BindingList of trades bound to the grid, and the updating flag
 * stops change handlers from firing while SyncProject copies a project into the controls. Every
 * command that changes rows copies the list back into the project and calls RefreshAll, which
 * updates the dashboard metrics, the status bar and, if it is showing, the summary page. A
 * one-minute timer and window closing both write a recovery snapshot, which is offered for restore
 * the next time the window is shown.
 */
using System;
using System.Drawing;
using System.IO;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace OBSAFEN {
    /// <summary>
    /// Controls are created once in BuildLayout and never rebuilt; later code only changes their
    /// contents, visibility and sizes.
    /// </summary>
    public class MainForm : Form {
        /// <summary>
        /// Shared palette: navy for headers and text, blue for accent buttons, light for the
        /// navigation column and its idle buttons.
        /// </summary>
        readonly Color navy = Color.FromArgb(13,45,83), blue = Color.FromArgb(24,91,168), light = Color.FromArgb(229,242,254);
        /// <summary>
        /// trades is the grid's data source; project.Transactions is reassigned to a copy of it
        /// after row changes and in Capture. activeFile stays empty until a save or open succeeds,
        /// and the status bar reads it to show "Unsaved project".
        /// </summary>
        ProjectFile project = new ProjectFile(); BindingList<Trade> trades = new BindingList<Trade>(); string activeFile = "";
        /// <summary>
        /// The three page panels share one Fill-docked host and are switched by visibility, not by
        /// adding or removing controls.
        /// </summary>
        Panel pages; Panel dashboardPage; Panel transactionsPage; Panel summaryPage;
        Label metrics, metricTrades, metricTerms, metricProceeds, metricGain, statusLabel, summaryNote;
        TextBox taxpayerName, taxpayerTin; ComboBox yearSelect; DataGridView grid, summaryGrid; FlowLayoutPanel nav;
        /// <summary>
        /// Keyed by the label passed to AddNav, so ShowPage can highlight the button whose key
        /// equals the page name.
        /// </summary>
        Dictionary<string, Button> navButtons = new Dictionary<string, Button>();
        /// <summary>
        /// updating is set while code assigns control values itself, so RefreshAll and the year
        /// combo's handler skip the changes that assignment causes.
        /// </summary>
        System.Windows.Forms.Timer saveTimer; bool updating; string currentPage = "Dashboard";
        /// <summary>
        /// The snapshot lives in the user's local application data folder, separate from any
        /// project file the user saves.
        /// </summary>
        string recoveryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANRERIA","Form8949Manager","Recovery.xml");

        /// <summary>
        /// Builds the controls, loads the empty project into them, then wires the autosave.
        /// BuildLayout must run before SyncProject, because SyncProject binds the grid and fills
        /// the taxpayer fields.
        /// </summary>
        public MainForm() {
            Text = "Capital Gains & Form 8949 Manager | WelnoRio.com";
            // A missing or unreadable icon file is ignored and the default form icon stays.
            try { string p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "Form8949Manager.ico"); if (File.Exists(p)) Icon = new Icon(p); } catch {}
            StartPosition = FormStartPosition.CenterScreen; Size = new Size(1440, 875); MinimumSize = new Size(1050, 700);
            BackColor = Color.White; Font = new Font("Segoe UI", 9.5f);
            BuildLayout(); SyncProject();
            // 60000 ms gives one snapshot per minute while the window is open.
            saveTimer = new System.Windows.Forms.Timer(); saveTimer.Interval = 60000; saveTimer.Tick += delegate { SaveRecovery(); };
            // The snapshot is also written on every close that has data, so a normal exit still
            // leaves a snapshot for OfferRecovery to offer on the next start.
            FormClosing += delegate { SaveRecovery(); };
            // The recovery prompt waits for Shown so the message box appears over the visible main
            // window rather than before it. The snapshot timer starts once it is answered, so a tick
            // cannot replace or delete the snapshot being offered.
            Shown += delegate { OfferRecovery(); saveTimer.Start(); };
        }

        /// <summary>
        /// Shared button factory. dark picks white text on a blue fill, otherwise navy text on
        /// white with a pale border. The click handler is attached here, and callers adjust size
        /// and colors afterwards.
        /// </summary>
        Button ButtonOf(string text, int width, EventHandler action, bool dark) {
            var b = new Button { Text = text, Width = width, Height = 35, Margin = new Padding(4), FlatStyle = FlatStyle.Flat, ForeColor = dark ? Color.White : navy, BackColor = dark ? blue : Color.White, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            b.FlatAppearance.BorderColor = dark ? blue : Color.FromArgb(203,221,240); b.Cursor = Cursors.Hand; b.Click += action; return b;
        }

        /// <summary>
        /// Returns a label docked to the top; callers that position it by Location reset Dock to
        /// None.
        /// </summary>
        Label LabelOf(string text, int size, bool bold, Color color, int height) { return new Label { Text = text, Font=new Font("Segoe UI", size, bold?FontStyle.Bold:FontStyle.Regular), ForeColor=color, AutoSize=false, Height=height, Dock=DockStyle.Top, Padding=new Padding(0,0,0,0) }; }
        /// <summary>
        /// Each page fills the host and scrolls if its content is larger than the visible area.
        /// </summary>
        Panel MakePage() { return new Panel { Dock=DockStyle.Fill, AutoScroll=true, BackColor=Color.White, Padding=new Padding(20) }; }

        /// <summary>
        /// Lays out a header band (82 px) over a body. The body has a 225 px left column and a work
        /// area. The left column holds navigation above a 188 px help panel. The work area holds a
        /// 62 px toolbar, the page host and a 30 px status strip. Layout is suspended until every
        /// control exists so the tables are measured once.
        /// </summary>
        void BuildLayout() {
            SuspendLayout();
            var root = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=1, RowCount=2, Margin=Padding.Empty, Padding=Padding.Empty, BackColor=Color.White };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,82)); root.RowStyles.Add(new RowStyle(SizeType.Percent,100)); Controls.Add(root);
            var header = new Panel { Dock=DockStyle.Fill, BackColor=navy, Margin=Padding.Empty }; root.Controls.Add(header,0,0);
            var picture = new PictureBox { Location=new Point(24,11), Size=new Size(55,55), SizeMode=PictureBoxSizeMode.Zoom, BackColor=navy };
            try { string p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "Form8949Manager_Icon.png"); if (File.Exists(p)) picture.Image = Image.FromFile(p); } catch {}
            header.Controls.Add(picture);
            header.Controls.Add(new Label { Text="WelnoRio.com", Location=new Point(88,14), Size=new Size(430,32), Font=new Font("Segoe UI", 18f, FontStyle.Bold), ForeColor=Color.White });
            header.Controls.Add(new Label { Text="Capital gains and investment tax reporting", Location=new Point(90,49), Size=new Size(430,19), ForeColor=Color.FromArgb(205,225,245) });
            // Docked to the right and brought to the front so it draws above the absolutely placed
            // title labels wherever the two overlap.
            var badge = new Label { Text="FORM 8949 MANAGER  |  2025 / 2026", Dock=DockStyle.Right, Width=365, TextAlign=ContentAlignment.MiddleRight, ForeColor=Color.White, Font=new Font("Segoe UI", 10f, FontStyle.Bold), Padding=new Padding(0,0,24,0) }; header.Controls.Add(badge); badge.BringToFront();
            var body = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=2, RowCount=1, Margin=Padding.Empty, Padding=Padding.Empty, BackColor=Color.White };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,225)); body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); body.RowStyles.Add(new RowStyle(SizeType.Percent,100)); root.Controls.Add(body,0,1);
            var left = new TableLayoutPanel { Dock=DockStyle.Fill, BackColor=light, Margin=Padding.Empty, ColumnCount=1, RowCount=2, Padding=Padding.Empty };
            left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); left.RowStyles.Add(new RowStyle(SizeType.Percent,100)); left.RowStyles.Add(new RowStyle(SizeType.Absolute,188)); body.Controls.Add(left,0,0);
            var help = new Panel { Dock=DockStyle.Fill, BackColor=Color.FromArgb(215,234,252), Margin=Padding.Empty }; left.Controls.Add(help,0,1);
            help.Controls.Add(new Label { Text="HELP & INFORMATION", Location=new Point(17,12), Width=195, Height=22, ForeColor=blue, Font=new Font("Segoe UI", 9f, FontStyle.Bold) });
            // The About button starts from ButtonOf's light style, then gets a taller size, larger
            // font and a darker border.
            var aboutButton = ButtonOf("ⓘ   About & Help", 190, delegate { ShowAbout(); }, false); aboutButton.Location=new Point(16,39); aboutButton.Height=42; aboutButton.BackColor=Color.White; aboutButton.Font=new Font("Segoe UI", 10f, FontStyle.Bold); aboutButton.FlatAppearance.BorderColor=Color.FromArgb(52,126,200); aboutButton.FlatAppearance.BorderSize=1; aboutButton.TextAlign=ContentAlignment.MiddleCenter; help.Controls.Add(aboutButton);
            var registerButton = ButtonOf("Register Software", 190, delegate { ShowRegistration(); }, true); registerButton.Location=new Point(16,87); registerButton.Height=43; registerButton.BackColor=blue; registerButton.ForeColor=Color.White; registerButton.Font=new Font("Segoe UI", 10f, FontStyle.Bold); help.Controls.Add(registerButton);
            help.Controls.Add(new Label { Text="Passcode activation  •  LANRERIA Incorporated", Location=new Point(17,145), Width=205, Height=32, ForeColor=Color.FromArgb(69,96,125), Font=new Font("Segoe UI",8f) });
            nav = new FlowLayoutPanel { Dock=DockStyle.Fill, FlowDirection=FlowDirection.TopDown, WrapContents=false, AutoScroll=true, Padding=new Padding(8,16,8,8), Margin=Padding.Empty }; left.Controls.Add(nav,0,0);
            nav.Controls.Add(new Label { Text="WORKSPACE", ForeColor=blue, Font=new Font("Segoe UI",9f,FontStyle.Bold), Width=198, Height=30 });
            // "Generate PDF" is added as a navigation entry, but AddNav sends its click to
            // ExportPdf rather than to a page.
            AddNav("Dashboard"); AddNav("Transactions"); AddNav("Form 8949 Summary"); AddNav("Generate PDF");
            var work = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=1, RowCount=3, Margin=Padding.Empty, Padding=Padding.Empty, BackColor=Color.White }; work.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); work.RowStyles.Add(new RowStyle(SizeType.Absolute,62)); work.RowStyles.Add(new RowStyle(SizeType.Percent,100)); work.RowStyles.Add(new RowStyle(SizeType.Absolute,30)); body.Controls.Add(work,1,0);
            var toolbar = new FlowLayoutPanel { Dock=DockStyle.Fill, Padding=new Padding(12,9,7,2), WrapContents=false, AutoScroll=true, BackColor=Color.White, Margin=Padding.Empty }; work.Controls.Add(toolbar,0,0);
            // The toolbar repeats the file commands and Add Transaction so they work from any
            // page.
            toolbar.Controls.Add(ButtonOf("+ New Project",123,delegate{NewProject();},false)); toolbar.Controls.Add(ButtonOf("Open Project",123,delegate{OpenProject();},false)); toolbar.Controls.Add(ButtonOf("Save Project",123,delegate{SaveProject();},false)); toolbar.Controls.Add(ButtonOf("Add Transaction",145,delegate{AddTrade();},false)); toolbar.Controls.Add(ButtonOf("Generate PDF",135,delegate{ExportPdf();},true));
            pages = new Panel { Dock=DockStyle.Fill, BackColor=Color.White, Margin=Padding.Empty }; work.Controls.Add(pages,0,1);
            var bottom = new Panel { Dock=DockStyle.Fill, BackColor=Color.FromArgb(243,247,252), Margin=Padding.Empty }; work.Controls.Add(bottom,0,2);
            statusLabel = new Label { Dock=DockStyle.Fill, TextAlign=ContentAlignment.MiddleLeft, ForeColor=Color.FromArgb(75,100,125), Padding=new Padding(12,0,0,0), Font=new Font("Segoe UI",8.5f) }; bottom.Controls.Add(statusLabel);

            // All three pages are added before any is built or shown; ShowPage then hides all but
            // the dashboard.
            dashboardPage = MakePage(); transactionsPage = MakePage(); summaryPage = MakePage(); pages.Controls.Add(dashboardPage); pages.Controls.Add(transactionsPage); pages.Controls.Add(summaryPage);
            BuildDashboard(); BuildTransactionPage(); BuildSummary(); ShowPage("Dashboard"); ResumeLayout(true);
        }

        void AddNav(string label) {
            // The leading spaces indent the text away from the left edge, since the flat button
            // has no icon or padding for this.
            var b = new Button { Text="   "+label, Width=202, Height=51, TextAlign=ContentAlignment.MiddleLeft, BackColor=light, ForeColor=navy, FlatStyle=FlatStyle.Flat, Font=new Font("Segoe UI",10f) }; b.FlatAppearance.BorderSize=0; b.Cursor=Cursors.Hand; b.Margin=new Padding(0,1,0,1);
            // The closure captures label, so each button knows its own target. navButtons[label]
            // would overwrite an earlier button with the same label instead of throwing.
            b.Click += delegate { if (label=="Generate PDF") ExportPdf(); else ShowPage(label); }; navButtons[label]=b; nav.Controls.Add(b);
        }

        /// <summary>
        /// Shows one page and highlights its navigation button. Only the dashboard and summary are
        /// refreshed on entry; the transactions grid stays current through binding.
        /// </summary>
        void ShowPage(string name) {
            // Because of the early return, the Generate PDF entry never becomes currentPage and
            // never hides the page being viewed.
            if (name=="Generate PDF") return; currentPage=name; dashboardPage.Visible=name=="Dashboard"; transactionsPage.Visible=name=="Transactions"; summaryPage.Visible=name=="Form 8949 Summary";
            // The Generate PDF button is always painted idle here, since its key never equals a
            // shown page name.
            foreach(var kv in navButtons) { kv.Value.BackColor = kv.Key==name?Color.FromArgb(196,224,251):light; kv.Value.Font=new Font("Segoe UI",10f,kv.Key==name?FontStyle.Bold:FontStyle.Regular); }
            if (name=="Form 8949 Summary") RefreshSummary(); if (name=="Dashboard") RefreshDashboard();
        }

        /// <summary>
        /// Builds one dashboard card and returns its value label through out, so the caller can
        /// keep it in a field and update the number later.
        /// </summary>
        Panel MetricCard(string caption, string subCaption, out Label value) {
            var box = new Panel { Dock=DockStyle.Fill, Margin=new Padding(0,0,10,0), Padding=Padding.Empty, BackColor=Color.FromArgb(239,247,254) };
            var c = new Label { Text=caption, Location=new Point(14,11), Size=new Size(220,20), Font=new Font("Segoe UI",9f,FontStyle.Bold), ForeColor=Color.FromArgb(46,90,135) }; box.Controls.Add(c);
            var v = new Label { Text="—", Location=new Point(14,36), Size=new Size(220,37), Font=new Font("Segoe UI",20f,FontStyle.Bold), ForeColor=navy }; value=v; box.Controls.Add(v);
            var s = new Label { Text=subCaption, Location=new Point(14,80), Size=new Size(230,21), Font=new Font("Segoe UI",8f), ForeColor=Color.FromArgb(85,111,137) }; box.Controls.Add(s);
            // On resize, the three labels track the card width with an 80 px floor. The value font
            // drops from 19 pt to 16 pt when the card is narrower than 230 px. The old font is
            // disposed after the swap, because a new Font is made on every resize.
            box.Resize += delegate { int w=Math.Max(80,box.ClientSize.Width-22); v.Width=w; c.Width=w; s.Width=w; var oldFont=v.Font; v.Font=new Font("Segoe UI",box.ClientSize.Width<230?16f:19f,FontStyle.Bold); oldFont.Dispose(); }; return box;
        }

        /// <summary>
        /// Builds the dashboard top to bottom in a flow panel: hero banner, taxpayer fields, four
        /// metric cards, a getting-started note and a reporting note. Fixed 1000 px widths are only
        /// initial values, because the SizeChanged handler at the end resizes every block.
        /// </summary>
        void BuildDashboard() {
            var outer = new FlowLayoutPanel { Dock=DockStyle.Fill, FlowDirection=FlowDirection.TopDown, WrapContents=false, AutoScroll=true, Padding=new Padding(3), Margin=Padding.Empty }; dashboardPage.Controls.Add(outer);
            var hero = new Panel { Width=1000, Height=244, Margin=new Padding(0,0,0,20), BackColor=Color.FromArgb(236,246,255) };
            // The artwork stays null if the file is missing or fails to load, and the Paint
            // handler then draws only the gradient.
            Image heroArtwork = null;
            try { string heroPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "dashboard-hero-finance.jpg"); if (File.Exists(heroPath)) heroArtwork = Image.FromFile(heroPath); } catch {}
            // The image is owned by this closure, so it is released when the hero panel is
            // disposed.
            hero.Disposed += delegate { if (heroArtwork != null) heroArtwork.Dispose(); };
            hero.Paint += delegate(object cs, PaintEventArgs ce) {
                // A zero-sized client area can occur while the window is minimized, and gradient
                // brushes cannot be built on an empty rectangle.
                Rectangle bounds = hero.ClientRectangle; if (bounds.Width < 1 || bounds.Height < 1) return;
                ce.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; ce.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                using (var heroBackground = new System.Drawing.Drawing2D.LinearGradientBrush(bounds, Color.FromArgb(241,248,255), Color.FromArgb(214,235,253), 0f)) ce.Graphics.FillRectangle(heroBackground, bounds);
                if (heroArtwork != null) {
                    // The artwork fills the right 54% of the banner, starting at 46% of its width;
                    // with a 1000 px banner it starts at x = 460 and is 540 px wide.
                    int artworkX = (int)(bounds.Width * 0.46);
                    var artworkBounds = new Rectangle(artworkX, 0, bounds.Width - artworkX, bounds.Height);
                    ce.Graphics.DrawImage(heroArtwork, artworkBounds);
                    // The fade is 22% of the width, kept between 115 and 235 px. Examples: 1000 →
                    // 220, 400 → 88 → 115, 1200 → 264 → 235.
                    int fadeWidth = Math.Min(235, Math.Max(115, (int)(bounds.Width * 0.22)));
                    var fadeBounds = new Rectangle(artworkX - 1, 0, fadeWidth, bounds.Height);
                    // The fade goes from opaque to fully transparent in the same pale blue, so the
                    // left edge of the picture blends into the gradient behind the hero text.
                    // Starting one pixel left of the artwork covers its first column.
                    using (var heroFade = new System.Drawing.Drawing2D.LinearGradientBrush(fadeBounds, Color.FromArgb(255,235,246,255), Color.FromArgb(0,235,246,255), System.Drawing.Drawing2D.LinearGradientMode.Horizontal)) ce.Graphics.FillRectangle(heroFade, fadeBounds);
                }
                using (var heroEdge = new Pen(Color.FromArgb(202,222,242),1f)) ce.Graphics.DrawLine(heroEdge, 0, bounds.Height-1, bounds.Width, bounds.Height-1);
            };
            var kicker=new Label { Text="TRANSACTION IMPORT  •  GAINS & LOSSES  •  TAX WORKPAPERS", Location=new Point(24,26), Size=new Size(580,22), Font=new Font("Segoe UI",8.5f,FontStyle.Bold), ForeColor=blue, BackColor=Color.Transparent }; hero.Controls.Add(kicker);
            var heroTitle=new Label { Text="Capital Gains & Form 8949 Manager", Location=new Point(23,65), Size=new Size(568,62), Font=new Font("Segoe UI",19f,FontStyle.Bold), ForeColor=navy, BackColor=Color.Transparent }; hero.Controls.Add(heroTitle);
            var heroCopy=new Label { Text="Import sales from Excel, review realized gains and losses, and prepare completed 2025 IRS Form 8949 PDFs.", Location=new Point(25,143), Size=new Size(550,78), Font=new Font("Segoe UI",10.5f), ForeColor=Color.FromArgb(44,75,112), BackColor=Color.Transparent }; hero.Controls.Add(heroCopy);
            outer.Controls.Add(hero);
            var intro = new Label { Text="TAXPAYER DETAILS  •  Name and SSN/TIN print on every Form 8949 page", ForeColor=blue, Width=1000, Height=30, Font=new Font("Segoe UI",10f,FontStyle.Bold), Margin=new Padding(0,0,0,5) }; outer.Controls.Add(intro);
            var fields = new TableLayoutPanel { Width=1000, Height=76, ColumnCount=3, RowCount=1, Padding=new Padding(0), Margin=new Padding(0,0,0,17) }; fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,48)); fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,31)); fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,21)); fields.RowStyles.Add(new RowStyle(SizeType.Percent,100)); outer.Controls.Add(fields);
            var nameBox=new Panel { Dock=DockStyle.Fill, Margin=new Padding(0,0,14,0) }; nameBox.Controls.Add(new Label{Text="NAME(S) SHOWN ON RETURN",Location=new Point(4,0),Width=220,Height=22,Font=new Font("Segoe UI",8.5f,FontStyle.Bold),ForeColor=Color.FromArgb(71,99,129)});
            // Typing writes straight into project.TaxpayerName without checking updating;
            // SyncProject's own assignment just writes the same value back.
            taxpayerName=new TextBox{Location=new Point(4,27),Width=250,Font=new Font("Segoe UI",10f)}; nameBox.Controls.Add(taxpayerName); nameBox.Resize += delegate { taxpayerName.Width=Math.Max(100,nameBox.ClientSize.Width-11); }; taxpayerName.TextChanged+=delegate{project.TaxpayerName=taxpayerName.Text;}; fields.Controls.Add(nameBox,0,0);
            var tinBox=new Panel { Dock=DockStyle.Fill, Margin=new Padding(0,0,14,0) }; tinBox.Controls.Add(new Label{Text="SSN OR TIN (TAXPAYER ID)",Location=new Point(4,0),Width=295,Height=22,Font=new Font("Segoe UI",8.5f,FontStyle.Bold),ForeColor=Color.FromArgb(71,99,129)});
            taxpayerTin=new TextBox{Location=new Point(4,27),Width=150,Font=new Font("Segoe UI",10f)}; tinBox.Controls.Add(taxpayerTin); tinBox.Resize += delegate { taxpayerTin.Width=Math.Max(80,tinBox.ClientSize.Width-11); }; taxpayerTin.TextChanged+=delegate{project.TaxpayerTIN=taxpayerTin.Text;}; fields.Controls.Add(tinBox,1,0);
            var yearBox=new Panel { Dock=DockStyle.Fill, Margin=Padding.Empty }; yearBox.Controls.Add(new Label{Text="TAX YEAR",Location=new Point(4,0),Width=165,Height=22,Font=new Font("Segoe UI",8.5f,FontStyle.Bold),ForeColor=Color.FromArgb(71,99,129)});
            // DropDownList allows only the two listed years. The handler ignores changes made
            // while updating and the moment when no item is selected, then stores the parsed year
            // and refreshes the dashboard, whose status text depends on the year.
            yearSelect=new ComboBox{Location=new Point(4,27),Width=122,Font=new Font("Segoe UI",10f),DropDownStyle=ComboBoxStyle.DropDownList}; yearSelect.Items.AddRange(new object[]{"2025","2026"}); yearSelect.SelectedIndexChanged+=delegate { if(!updating && yearSelect.SelectedItem!=null){project.TaxYear=int.Parse(yearSelect.Text);RefreshDashboard();}}; yearBox.Controls.Add(yearSelect); fields.Controls.Add(yearBox,2,0);
            var stats = new TableLayoutPanel { Width=1000, Height=116, ColumnCount=4, RowCount=1, Margin=new Padding(0,0,0,16), Padding=Padding.Empty }; for(int i=0;i<4;i++)stats.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,25)); stats.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            // Each card hands its value label back through out, filling the metric fields that
            // RefreshDashboard writes to.
            stats.Controls.Add(MetricCard("TRANSACTIONS","Imported disposition rows",out metricTrades),0,0); stats.Controls.Add(MetricCard("HOLDING PERIODS","Short term / long term",out metricTerms),1,0); stats.Controls.Add(MetricCard("SALE PROCEEDS","Total sales value",out metricProceeds),2,0); stats.Controls.Add(MetricCard("NET GAIN / LOSS","After supplied adjustments",out metricGain),3,0); outer.Controls.Add(stats);
            metrics=new Label{Width=1000,Height=66,Font=new Font("Segoe UI",9.5f),ForeColor=navy,BackColor=Color.FromArgb(248,251,254),Padding=new Padding(16,13,15,6),Margin=new Padding(0,0,0,11),Text="GET STARTED   Open Transactions to import Excel or CSV, add sales, or load the demonstration workbook. Review each transaction before generating a PDF."}; outer.Controls.Add(metrics);
            var blurb=new Label{Width=1000,Height=91,ForeColor=Color.FromArgb(75,99,125),Font=new Font("Segoe UI",9.5f),Text="2025 PDF is populated on the original IRS Form 8949; 2026 is a preliminary workpaper only. Reconcile brokerage tax lots, wash sales and digital-asset cost basis before importing."}; outer.Controls.Add(blurb);
            // Every block tracks the flow panel's width minus 25 px, with a floor of 560 px. Hero
            // text is min(570, 56% of w) when w ≥ 900, else min(430, 65% of w). For example, w =
            // 1000 → 560, w = 1200 → 570, w = 700 → 430. The title font steps from 18 pt to 16 pt
            // below 900 px, and the hero is invalidated so its artwork is repainted at the new
            // size.
            outer.SizeChanged+=delegate{ int w=Math.Max(560,outer.ClientSize.Width-25); hero.Width=w; intro.Width=w; fields.Width=w; stats.Width=w; metrics.Width=w; blurb.Width=w; int heroTextWidth=w>=900?Math.Min(570,(int)(w*0.56)):Math.Min(430,(int)(w*0.65)); heroTitle.Width=heroTextWidth; heroCopy.Width=heroTextWidth; kicker.Width=heroTextWidth; heroTitle.Font=new Font("Segoe UI",w>=900?18f:16f,FontStyle.Bold); hero.Invalidate(); };
        }

        /// <summary>
        /// Builds the transactions page: a 172 px header area with two button rows over a grid
        /// bound to trades. Column order matters, because the two computed columns must stay last
        /// for the CellFormatting handler to find them.
        /// </summary>
        void BuildTransactionPage() {
            transactionsPage.Padding=new Padding(12);
            var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,Margin=Padding.Empty};root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,172));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));transactionsPage.Controls.Add(root);
            var top=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty};root.Controls.Add(top,0,0);
            var title=LabelOf("Transactions — Form 8949 columns (a) through (h)",16,true,navy,38); title.Location=new Point(3,2);title.Width=900;title.Dock=DockStyle.None;top.Controls.Add(title);
            var helpLine=LabelOf("Double-click to edit. The gain/loss and IRS box columns are calculated automatically.",9,false,Color.FromArgb(75,100,125),32);helpLine.Location=new Point(4,42);helpLine.Width=1000;helpLine.Dock=DockStyle.None;top.Controls.Add(helpLine);
            var commandBar=new FlowLayoutPanel { Location=new Point(0,76),Width=1000,Height=43,WrapContents=false,AutoScroll=true,Margin=Padding.Empty }; top.Controls.Add(commandBar);
            commandBar.Controls.Add(ButtonOf("Import Excel / CSV",168,delegate{ImportFile();},true)); commandBar.Controls.Add(ButtonOf("Add Row",96,delegate{AddTrade();},false)); commandBar.Controls.Add(ButtonOf("Delete Selected",140,delegate{DeleteSelected();},false));
            commandBar.Controls.Add(ButtonOf("Export CSV",112,delegate{ExportCsv();},false)); commandBar.Controls.Add(ButtonOf("Load Demo Data",142,delegate{LoadExample();},false));
            var templateBar=new FlowLayoutPanel { Location=new Point(0,123),Width=1000,Height=43,WrapContents=false,AutoScroll=true,Margin=Padding.Empty }; top.Controls.Add(templateBar);
            templateBar.Controls.Add(ButtonOf("Open Blank Excel Template",226,delegate{OpenTemplate();},false));templateBar.Controls.Add(ButtonOf("Open Filled Demo Excel",215,delegate{OpenSampleWorkbook();},false));
            top.Resize+=delegate{int w=Math.Max(400,top.ClientSize.Width-12);title.Width=w;helpLine.Width=w;commandBar.Width=Math.Max(400,top.ClientSize.Width-8);templateBar.Width=Math.Max(400,top.ClientSize.Width-8);};
            // AllowUserToAddRows and AllowUserToDeleteRows are off, so rows are added and removed
            // only through AddTrade, ImportFile, LoadExample and DeleteSelected, which all keep
            // project.Transactions in step.
            grid=new DataGridView{Dock=DockStyle.Fill,AutoGenerateColumns=false,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=true,BackgroundColor=Color.White,GridColor=Color.FromArgb(216,226,236),SelectionMode=DataGridViewSelectionMode.FullRowSelect,AutoSizeRowsMode=DataGridViewAutoSizeRowsMode.None,RowTemplate={Height=31},ColumnHeadersHeight=44,Margin=Padding.Empty,BorderStyle=BorderStyle.FixedSingle};
            grid.EnableHeadersVisualStyles=false; grid.ColumnHeadersDefaultCellStyle.BackColor=navy; grid.ColumnHeadersDefaultCellStyle.ForeColor=Color.White; grid.ColumnHeadersDefaultCellStyle.Font=new Font("Segoe UI",9,FontStyle.Bold); grid.AlternatingRowsDefaultCellStyle.BackColor=Color.FromArgb(245,249,253);
            // Fourteen bound columns follow the trade properties. Two unbound read-only columns
            // are appended last: gain/loss and IRS box, both filled in at display time.
            AddCol("Description","Description",220);AddCol("DateAcquired","Acquired",108);AddCol("DateSold","Sold",108);AddMoneyCol("Proceeds","(d) Proceeds",120);AddMoneyCol("CostBasis","(e) Basis",120);AddCol("AdjustmentCodes","(f) Codes",90);AddMoneyCol("AdjustmentAmount","(g) Adjust",116);AddComboCol("ReportingSource","Source",110,new string[]{"1099-B","1099-DA","1099-S","None"});AddComboCol("BasisReported","Basis reported",117,new string[]{"Yes","No","N/A"});AddComboCol("HoldingTerm","Holding term",113,new string[]{"Auto","Short","Long"});AddComboCol("AssetType","Asset type",120,new string[]{"Stock","ETF","Bond","Digital Asset","Other"});AddMoneyCol("Quantity","Quantity",88);AddCol("ReferenceID","Reference ID",128);AddCol("Notes","Notes",240); var calcGain = new DataGridViewTextBoxColumn { HeaderText="(h) Gain / Loss", Width=135, ReadOnly=true }; calcGain.DefaultCellStyle.Format="N2"; grid.Columns.Add(calcGain); var box=new DataGridViewTextBoxColumn{HeaderText="IRS Box",Width=72,ReadOnly=true}; grid.Columns.Add(box);
            // A bad cell value, such as text in a money column or a value not in a combo list, is
            // swallowed. The status bar is told instead of an exception dialog appearing.
            grid.DataError+=delegate(object cellSender, DataGridViewDataErrorEventArgs ex){ ex.ThrowException=false; statusLabel.Text="Invalid cell value: check the selected field."; };
            // Any finished edit can change gain, term or box, so the dashboard and summary are
            // recalculated.
            grid.CellEndEdit+=delegate{RefreshAll();};
            // The last two columns have no data property, so their text is read from the trade at
            // the same row index on each paint. The row index check skips header cells and rows
            // outside the list.
            grid.CellFormatting+=delegate(object formatSender, DataGridViewCellFormattingEventArgs cell){ if(cell.RowIndex>=0&&cell.RowIndex<trades.Count&&cell.ColumnIndex>=0 ){ if(cell.ColumnIndex==grid.Columns.Count-2){cell.Value=trades[cell.RowIndex].GainLoss.ToString("N2");cell.FormattingApplied=true;} if(cell.ColumnIndex==grid.Columns.Count-1){cell.Value=trades[cell.RowIndex].Box;cell.FormattingApplied=true;}}};
            root.Controls.Add(grid,0,1);
        }
        /// <summary>
        /// Plain text column bound by property name; sorting is turned off so row index stays equal
        /// to list index, which DeleteSelected and CellFormatting depend on.
        /// </summary>
        void AddCol(string prop,string title,int width){ grid.Columns.Add(new DataGridViewTextBoxColumn{DataPropertyName=prop,HeaderText=title,Width=width,SortMode=DataGridViewColumnSortMode.NotSortable}); }
        /// <summary>
        /// Same as AddCol but shown with N2 formatting (thousands separators, two decimals);
        /// Quantity uses it too.
        /// </summary>
        void AddMoneyCol(string prop,string title,int width){ var col=new DataGridViewTextBoxColumn{DataPropertyName=prop,HeaderText=title,Width=width,SortMode=DataGridViewColumnSortMode.NotSortable}; col.DefaultCellStyle.Format="N2"; grid.Columns.Add(col); }
        /// <summary>
        /// The bound property's value must be one of values, or the grid raises DataError for that
        /// cell.
        /// </summary>
        void AddComboCol(string prop,string title,int width,string[] values){ var col=new DataGridViewComboBoxColumn{DataPropertyName=prop,HeaderText=title,Width=width,FlatStyle=FlatStyle.Flat,DisplayStyle=DataGridViewComboBoxDisplayStyle.ComboBox,SortMode=DataGridViewColumnSortMode.NotSortable}; col.Items.AddRange(values); grid.Columns.Add(col); }

        /// <summary>
        /// Builds the summary page: a heading and note over a read-only grid whose seven columns
        /// are filled row by row in RefreshSummary.
        /// </summary>
        void BuildSummary() {
            summaryPage.Padding=new Padding(13);
            var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,Margin=Padding.Empty}; root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,110));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));summaryPage.Controls.Add(root);
            var top=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty}; root.Controls.Add(top,0,0);
            var heading=new Label{Text="FORM 8949 BOX TOTALS  /  SCHEDULE D TRANSFER",Location=new Point(0,3),Width=950,Height=35,Font=new Font("Segoe UI",16,FontStyle.Bold),ForeColor=navy}; top.Controls.Add(heading);
            summaryNote=new Label{Location=new Point(0,43),Size=new Size(1020,65),Font=new Font("Segoe UI",9),ForeColor=Color.FromArgb(75,100,125)}; top.Controls.Add(summaryNote);
            top.Resize+=delegate{heading.Width=Math.Max(400,top.ClientSize.Width-10);summaryNote.Width=Math.Max(400,top.ClientSize.Width-10);};
            summaryGrid=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,AutoGenerateColumns=false,RowHeadersVisible=false,BackgroundColor=Color.White,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,SelectionMode=DataGridViewSelectionMode.FullRowSelect,Margin=Padding.Empty}; foreach(var h in new[]{"Box","Schedule D line","Transactions","Proceeds","Cost basis","Adjustments","Gain / loss"}) summaryGrid.Columns.Add(new DataGridViewTextBoxColumn{HeaderText=h});
            summaryGrid.EnableHeadersVisualStyles=false; summaryGrid.ColumnHeadersDefaultCellStyle.BackColor=navy; summaryGrid.ColumnHeadersDefaultCellStyle.ForeColor=Color.White; summaryGrid.ColumnHeadersDefaultCellStyle.Font=new Font("Segoe UI",9,FontStyle.Bold); summaryGrid.ColumnHeadersHeight=42; summaryGrid.RowTemplate.Height=32; summaryGrid.AlternatingRowsDefaultCellStyle.BackColor=Color.FromArgb(245,249,253); root.Controls.Add(summaryGrid,0,1);
        }

        /// <summary>
        /// While updating is set, nothing is refreshed; SyncProject calls this again itself once it
        /// clears the flag. The grid is invalidated so the computed columns are repainted.
        /// </summary>
        void RefreshAll(){ if(updating)return; RefreshDashboard(); if(currentPage=="Form 8949 Summary") RefreshSummary(); grid.Invalidate(); }
        /// <summary>
        /// Totals proceeds and gain over all trades and counts terms through TaxRules.Term. A trade
        /// for which Term returns neither "Short" nor "Long" counts in the total but in neither
        /// term figure. Negative net gain turns the figure red.
        /// </summary>
        void RefreshDashboard(){ if(metrics==null||project==null||metricTrades==null)return; decimal p=trades.Sum(t=>t.Proceeds), g=trades.Sum(t=>t.GainLoss); int st=trades.Count(t=>TaxRules.Term(t)=="Short"),lt=trades.Count(t=>TaxRules.Term(t)=="Long"); metricTrades.Text=trades.Count.ToString("N0"); metricTerms.Text=st+" / "+lt; metricProceeds.Text=p.ToString("C2"); metricGain.Text=g.ToString("C2"); metricGain.ForeColor=g<0?Color.FromArgb(158,45,55):navy;
            // Status text depends on tax year, row count, active file name and activation state,
            // which is why saves, opens and registration all call this.
            if(statusLabel!=null)statusLabel.Text=("Tax year "+project.TaxYear+"  |  "+trades.Count+" transactions  |  "+(activeFile==""?"Unsaved project":"Project: "+Path.GetFileName(activeFile))+"  |  "+(License8949.IsActivated()?"REGISTERED":"DEMO - PDF watermark")+"  |  "+(project.TaxYear==2025?"Original 2025 IRS Form 8949":"2026 PRELIMINARY workpaper only"));
        }
        /// <summary>
        /// Clears and rebuilds every row from TaxRules.Summarize, so the grid never holds rows left
        /// over from an earlier state.
        /// </summary>
        void RefreshSummary(){ if(summaryGrid==null)return;summaryGrid.Rows.Clear();foreach(var c in TaxRules.Summarize(trades))summaryGrid.Rows.Add(c.Box,TaxRules.ScheduleDLine(c.Box),c.Count,c.Proceeds.ToString("N2"),c.Basis.ToString("N2"),c.Adjustment.ToString("N2"),c.Gain.ToString("N2"));if(summaryNote!=null)summaryNote.Text="Grouped by IRS box (A/B/C/G/H/I short-term; D/E/F/J/K/L long-term). Import only the selected year.\r\nFor 2025, print onto the original IRS PDF. For 2026, export preliminary workpapers. This does not prepare a complete Schedule D.";}
        /// <summary>
        /// Loads project into the controls. A null transaction list becomes an empty one, and the
        /// new BindingList is rebound to the grid. updating is held during the control assignments
        /// so the year handler and RefreshAll stay quiet, then a single RefreshAll runs at the end.
        /// </summary>
        void SyncProject(){updating=true;trades=new BindingList<Trade>(project.Transactions??new List<Trade>());if(grid!=null)grid.DataSource=trades;if(taxpayerName!=null)taxpayerName.Text=project.TaxpayerName;if(taxpayerTin!=null)taxpayerTin.Text=project.TaxpayerTIN;if(yearSelect!=null)yearSelect.SelectedItem=project.TaxYear.ToString();updating=false;RefreshAll();}
        bool ConfirmReplace(){return MessageBox.Show("Replace the current project? Save it first if you need to keep any edits.","Replace project?",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes;}
        /// <summary>
        /// Unsaved edits are dropped only after the user says Yes; activeFile is cleared so the
        /// next save asks for a new name.
        /// </summary>
        void NewProject(){ if(!ConfirmReplace())return;project=new ProjectFile();activeFile="";SyncProject();ShowPage("Dashboard");}
        /// <summary>
        /// Switches to the transactions page first so the grid is visible, then places the cursor
        /// in the new last row's first cell and opens it for editing.
        /// </summary>
        void AddTrade(){trades.Add(new Trade());project.Transactions=trades.ToList();ShowPage("Transactions");if(trades.Count>0){grid.CurrentCell=grid.Rows[trades.Count-1].Cells[0];grid.BeginEdit(true);}RefreshAll();}
        /// <summary>
        /// Indices are removed from highest to lowest so each removal leaves the lower indices
        /// unchanged. With rows 1 and 3 selected, 3 goes first, then 1 is still the right row.
        /// </summary>
        void DeleteSelected(){if(grid.SelectedRows.Count==0)return;if(MessageBox.Show("Delete selected transaction rows?","Confirm deletion",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;var indices=grid.SelectedRows.Cast<DataGridViewRow>().Select(r=>r.Index).OrderByDescending(x=>x).ToList();foreach(var i in indices)if(i>=0&&i<trades.Count)trades.RemoveAt(i);project.Transactions=trades.ToList();RefreshAll();}
        /// <summary>
        /// EndEdit commits a cell still being edited before the list is copied. This also runs from
        /// the autosave timer, which ends any edit in progress once a minute. The same project
        /// object is returned, not a copy.
        /// </summary>
        ProjectFile Capture(){grid.EndEdit();project.Transactions=trades.ToList();project.TaxpayerName=taxpayerName.Text;project.TaxpayerTIN=taxpayerTin.Text;return project;}
        /// <summary>
        /// Suggests the current file name, or CapitalGains_&lt;year&gt;.xml for a new project.
        /// activeFile changes only after SaveTo succeeds, so a failed save keeps the previous name.
        /// </summary>
        bool SaveProject(){using(var d=new SaveFileDialog{Title="Save capital gains project",Filter="Form 8949 Project (*.xml)|*.xml",DefaultExt="xml",FileName=string.IsNullOrWhiteSpace(activeFile)?"CapitalGains_"+project.TaxYear+".xml":Path.GetFileName(activeFile)}){if(d.ShowDialog()!=DialogResult.OK)return false;try{SaveTo(d.FileName);activeFile=d.FileName;RefreshDashboard();return true;}catch(Exception ex){MessageBox.Show(ex.Message,"Save failed");return false;}}}
        /// <summary>
        /// Serializes whatever Capture returns, so the grid and taxpayer fields are copied into the
        /// project first; File.Create overwrites an existing file.
        /// </summary>
        void SaveTo(string path){using(var f=File.Create(path))new XmlSerializer(typeof(ProjectFile)).Serialize(f,Capture());}
        /// <summary>
        /// The file is fully read and its year checked before project is replaced, so an unreadable
        /// file or an unsupported year leaves the current project untouched and shows the error
        /// message.
        /// </summary>
        void OpenProject(){using(var d=new OpenFileDialog{Filter="Form 8949 Project (*.xml)|*.xml"}){if(d.ShowDialog()!=DialogResult.OK)return;try{ProjectFile p;using(var f=File.OpenRead(d.FileName))p=(ProjectFile)new XmlSerializer(typeof(ProjectFile)).Deserialize(f);if(p.TaxYear!=2025&&p.TaxYear!=2026)throw new Exception("Only 2025 and preliminary 2026 are supported.");project=p;activeFile=d.FileName;SyncProject();ShowPage("Dashboard");}catch(Exception ex){MessageBox.Show(ex.Message,"Unable to open project");}}}
        /// <summary>
        /// Validation is all-or-nothing: if any imported row fails, nothing is added. Checking
        /// stops once more than 20 errors are collected, and at most 20 are shown. Rows are
        /// numbered from 2, so the first imported row is reported as row 2. When rows already
        /// exist, Yes appends, No clears them first and Cancel leaves them.
        /// </summary>
        void ImportFile(){using(var d=new OpenFileDialog{Filter="Excel workbook or CSV (*.xlsx;*.csv)|*.xlsx;*.csv|Excel (*.xlsx)|*.xlsx|CSV (*.csv)|*.csv"}){if(d.ShowDialog()!=DialogResult.OK)return;try{var imported=Importers.Read(d.FileName);if(imported.Count==0){MessageBox.Show("No transaction rows found on Import Transactions sheet.");return;}var errors=new List<string>();int row=2;foreach(var t in imported){errors.AddRange(TaxRules.Validate(t,row++,project.TaxYear));if(errors.Count>20)break;}if(errors.Count>0){MessageBox.Show("Import rejected. Fix the following:\n\n"+string.Join("\n",errors.Take(20)),"Import validation",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}if(trades.Count>0){var choice=MessageBox.Show("YES: append imported rows to current project.\nNO: replace existing transaction rows.\nCANCEL: do nothing.","Import transactions",MessageBoxButtons.YesNoCancel);if(choice==DialogResult.Cancel)return;if(choice==DialogResult.No)trades.Clear();}foreach(var x in imported)trades.Add(x);project.Transactions=trades.ToList();RefreshAll();ShowPage("Transactions");MessageBox.Show("Imported "+imported.Count+" rows. Check reporting boxes, basis amounts and wash-sale adjustments before exporting.","Import complete");}catch(Exception ex){MessageBox.Show(ex.Message,"Import failed",MessageBoxButtons.OK,MessageBoxIcon.Warning);}}}
        /// <summary>
        /// Process.Start on a file path opens it with its associated program; if that fails, the
        /// path is shown so the user can open it by hand.
        /// </summary>
        void OpenTemplate(){var path=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"assets","Form8949_Standard_Import_Template.xlsx");if(!File.Exists(path)){MessageBox.Show("Template not found in assets directory. Re-extract the complete project.");return;}try{Process.Start(path);}catch{MessageBox.Show("Template: "+path+"\nOpen it in Microsoft Excel or a spreadsheet program.");}}
        void OpenSampleWorkbook(){var path=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"assets","Form8949_Sample_2025_Transactions.xlsx");if(!File.Exists(path)){MessageBox.Show("The filled demonstration workbook was not found in the assets folder.");return;}try{Process.Start(path);}catch{MessageBox.Show("Sample file: "+path);}}
        /// <summary>
        /// Capture runs first so an unfinished cell edit is included in the CSV.
        /// </summary>
        void ExportCsv(){using(var d=new SaveFileDialog{Filter="CSV (*.csv)|*.csv",FileName="Form8949_Transactions_"+project.TaxYear+".csv"}){if(d.ShowDialog()==DialogResult.OK){try{Importers.WriteCsv(d.FileName,Capture().Transactions);MessageBox.Show("Exported standard CSV transactions.");}catch(Exception ex){MessageBox.Show(ex.Message);}}}}
        /// <summary>
        /// Checks every trade against the project year, stopping after more than 30 errors.
        /// Reference IDs are compared case-insensitively and blank ones are ignored. Up to 8
        /// duplicated IDs are listed, an empty list is reported, and at most 22 messages are shown,
        /// with export refused if any exist.
        /// </summary>
        void ExportPdf(){try{Capture();var errors=new List<string>();int row=2;foreach(var t in trades){errors.AddRange(TaxRules.Validate(t,row++,project.TaxYear));if(errors.Count>30)break;}var duplicates=trades.Where(t=>!string.IsNullOrWhiteSpace(t.ReferenceID)).GroupBy(t=>t.ReferenceID,StringComparer.OrdinalIgnoreCase).Where(g=>g.Count()>1).Select(g=>g.Key).ToList();if(duplicates.Count>0)errors.Add("Duplicate Reference IDs: "+string.Join(", ",duplicates.Take(8))+". Review duplicate imports.");if(trades.Count==0)errors.Add("Import or enter at least one capital-asset sale before exporting.");if(errors.Count>0){MessageBox.Show(string.Join("\r\n",errors.Take(22)),"Fix validation errors before PDF export",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
                // Only 2025 goes to OfficialStylePdf; any other year uses WorkpaperPdf. Without
                // activation the confirmation text is extended and the suggested file name gets a
                // _DEMO suffix. Opening the saved PDF is best effort, and a failure there is
                // ignored.
                bool official=project.TaxYear==2025;string msg=official?"Generate completed pages of the ORIGINAL 2025 IRS Form 8949?\n\nThe program prints directly onto the IRS-issued 2025 PDF, preserving its original layout. Review every entry, all checkboxes, and broker records before filing. This program does NOT reconstruct lots or detect wash sales automatically.":"2026 reporting remains PRELIMINARY. The PDF will be a supporting workpaper only, NOT a final 2026 IRS form.\n\nGenerate workpaper now?";if(!License8949.IsActivated())msg+="\n\nDEMO VERSION: All exported PDF pages will be stamped DEMO until the software is registered.";if(MessageBox.Show(msg,"Review Form 8949 output",MessageBoxButtons.YesNo,MessageBoxIcon.Information)!=DialogResult.Yes)return;bool isPaid=License8949.IsActivated();string fileName=(official?"Form8949_2025":"Form8949_2026_Preliminary_Workpapers")+(isPaid?"":"_DEMO")+".pdf";using(var d=new SaveFileDialog{Title=official?"Save 2025 Form 8949 pages":"Save preliminary 2026 workpapers",Filter="PDF (*.pdf)|*.pdf",FileName=fileName}){if(d.ShowDialog()==DialogResult.OK){if(official)OfficialStylePdf.Save(d.FileName,project);else WorkpaperPdf.Save(d.FileName,project);MessageBox.Show((isPaid?"REGISTERED PDF saved. ":"DEMO WATERMARKED PDF saved. Register the software to remove the watermark. ")+(official?"Review boxes, totals and brokerage documents before filing.":"2026 output is a preliminary workpaper, not an IRS filing form."),"PDF saved");RefreshDashboard();try{Process.Start(d.FileName);}catch{}}}}
            catch(Exception ex){MessageBox.Show(ex.Message,"PDF generation failed",MessageBoxButtons.OK,MessageBoxIcon.Error);}}
        /// <summary>
        /// Asks only when rows exist. Validates the sample against 2025 whatever the current year,
        /// and any error aborts before trades are cleared. The year combo is set under updating so
        /// its handler does not run before the new rows are in; RefreshAll then updates everything
        /// once.
        /// </summary>
        void LoadExample(){if(trades.Count>0&&MessageBox.Show("Replace existing trades with FICTIONAL 2025 demonstration data?","Load demo data",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;var path=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"assets","Form8949_Sample_2025_Transactions.xlsx");if(!File.Exists(path)){MessageBox.Show("The filled sample workbook is missing in the assets folder.");return;}try{var imported=Importers.Read(path);var errors=new List<string>();int row=2;foreach(var t in imported)errors.AddRange(TaxRules.Validate(t,row++,2025));if(errors.Count>0)throw new Exception(string.Join("\r\n",errors.Take(12)));trades.Clear();project.TaxYear=2025;updating=true;yearSelect.SelectedItem="2025";updating=false;foreach(var t in imported)trades.Add(t);project.Transactions=trades.ToList();RefreshAll();ShowPage("Transactions");}catch(Exception ex){MessageBox.Show("Unable to load demo: "+ex.Message,"Sample import failed");}}
        /// <summary>
        /// Snapshots under 80 bytes are ignored as too small to hold a project. Answering No
        /// deletes the file. A restored project is accepted only for 2025 or 2026; activeFile is
        /// not set, so it still counts as unsaved. All errors are swallowed so a damaged snapshot
        /// cannot stop startup.
        /// </summary>
        void OfferRecovery(){try{if(!File.Exists(recoveryPath)||new FileInfo(recoveryPath).Length<80)return;if(MessageBox.Show("A previous local recovery snapshot was found. Restore it?\n\nChoose No to start with a blank project.","Recover project",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes){File.Delete(recoveryPath);return;}ProjectFile p;using(var f=File.OpenRead(recoveryPath))p=(ProjectFile)new XmlSerializer(typeof(ProjectFile)).Deserialize(f);if(p.TaxYear==2025||p.TaxYear==2026){project=p;SyncProject();ShowPage("Dashboard");}}catch{}}
        /// <summary>
        /// With no rows and a blank name, the snapshot is deleted rather than written, so an empty
        /// session leaves nothing to offer next time. Otherwise the folder is created as needed and
        /// the project saved through SaveTo. Failures are ignored, since this runs from a timer and
        /// during close.
        /// </summary>
        void SaveRecovery(){try{if(trades.Count==0&&string.IsNullOrWhiteSpace(taxpayerName.Text)){if(File.Exists(recoveryPath))File.Delete(recoveryPath);return;}string folder=Path.GetDirectoryName(recoveryPath);if(!Directory.Exists(folder))Directory.CreateDirectory(folder);SaveTo(recoveryPath);}catch{}}

        /// <summary>
        /// Modal dialog that shows the installation ID, formats a typed passcode and passes it to
        /// License8949.Activate. On success the status line and the main status bar are refreshed.
        /// </summary>
        void ShowRegistration() {
            using (var dialog = new Form { Text = "Register Capital Gains & Form 8949 Manager", StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(590, 405), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, BackColor = Color.White, Font = new Font("Segoe UI", 10) }) {
                var header = new Panel { Location = new Point(0,0), Size = new Size(590,80), BackColor = navy }; dialog.Controls.Add(header);
                header.Controls.Add(new Label { Text="Software registration", Location=new Point(22,12), Size=new Size(540,33), ForeColor=Color.White, Font=new Font("Segoe UI",16,FontStyle.Bold) });
                header.Controls.Add(new Label { Text="Form 8949 Manager  |  2025 filing / 2026 workpapers", Location=new Point(23,49), Size=new Size(540,23), ForeColor=Color.FromArgb(212,228,245), Font=new Font("Segoe UI",9) });
                var status = new Label { Text=License8949.TrialInfo(), Location=new Point(22,94), Size=new Size(545,28), ForeColor=License8949.IsActivated()?Color.FromArgb(22,124,68):blue, Font=new Font("Segoe UI",10,FontStyle.Bold) }; dialog.Controls.Add(status);
                dialog.Controls.Add(new Label { Text="Provide your installation ID to obtain a one-time 12-digit registration passcode. This uses the same generator and passcode format as Amortization Pro and Form 6252 Manager.", Location=new Point(22,130), Size=new Size(548,52), ForeColor=Color.FromArgb(70,90,114), Font=new Font("Segoe UI",9) });
                dialog.Controls.Add(new Label { Text="INSTALLATION ID", Location=new Point(22,194), Size=new Size(280,22), ForeColor=navy, Font=new Font("Segoe UI",9,FontStyle.Bold) });
                // Read-only so the user can select and copy the ID but not change what is sent
                // with a request.
                var idField = new TextBox { Location=new Point(22,216), Size=new Size(334,31), ReadOnly=true, Text=License8949.InstallationId, BackColor=Color.FromArgb(238,246,253), Font=new Font("Consolas",13,FontStyle.Bold) }; dialog.Controls.Add(idField);
                // Clipboard access can throw when another program holds the clipboard, so the
                // error is shown rather than raised.
                var copyButton=ButtonOf("Copy ID",106,delegate{ try{Clipboard.SetText(idField.Text);}catch(Exception ex){MessageBox.Show(ex.Message);} },false); copyButton.Location=new Point(365,214); copyButton.Height=34; dialog.Controls.Add(copyButton);
                dialog.Controls.Add(new Label { Text="ENTER PASSCODE", Location=new Point(22,267), Size=new Size(280,22), ForeColor=navy, Font=new Font("Segoe UI",9,FontStyle.Bold) });
                var codeField=new TextBox{Location=new Point(22,290),Size=new Size(334,34),MaxLength=14,Font=new Font("Consolas",14,FontStyle.Bold)};
                // Replaces the text with License8949.FormatPasscode's result and moves the caret
                // to the end. Assigning Text raises this handler again; that second pass stops
                // when formatting the already-formatted text gives the same string.
                codeField.TextChanged+=delegate{string cleaned=License8949.FormatPasscode(codeField.Text);if(codeField.Text!=cleaned){codeField.Text=cleaned;codeField.SelectionStart=codeField.Text.Length;}}; dialog.Controls.Add(codeField);
                // Pressing Enter in the dialog runs this too, because it is the AcceptButton.
                // Message boxes are owned by the dialog so they stay above it.
                var activateButton=ButtonOf("Activate",106,delegate{ if(License8949.Activate(codeField.Text)){status.Text=License8949.TrialInfo();status.ForeColor=Color.FromArgb(22,124,68);RefreshDashboard();MessageBox.Show(dialog,"Registration successful. Future PDF exports will no longer have a DEMO watermark.","Activated",MessageBoxButtons.OK,MessageBoxIcon.Information);}else{MessageBox.Show(dialog,"The 12-digit passcode did not match this installation ID. Please check the code or contact support.","Invalid passcode",MessageBoxButtons.OK,MessageBoxIcon.Warning);}},true); activateButton.Location=new Point(365,288); activateButton.Height=36; dialog.Controls.Add(activateButton);
                // The subject and body are escaped with Uri.EscapeDataString so spaces, line
                // breaks and the ID survive inside the mailto link.
                var mail=new LinkLabel{Text="Request a passcode: support@welnorio.com",Location=new Point(22,348),Size=new Size(410,26),LinkColor=blue,Font=new Font("Segoe UI",9.5f)}; mail.LinkClicked+=delegate{OpenUrl("mailto:support@welnorio.com?subject="+Uri.EscapeDataString("Form 8949 Manager registration")+"&body="+Uri.EscapeDataString("Please send registration instructions for Form 8949 Manager.\r\nInstallation ID: "+idField.Text));}; dialog.Controls.Add(mail);
                var close=ButtonOf("Close",105,delegate{dialog.Close();},false); close.Location=new Point(460,349); dialog.Controls.Add(close); dialog.AcceptButton=activateButton; dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Fixed-size modal dialog with static text; Close is the AcceptButton, so Enter dismisses
        /// it.
        /// </summary>
        void ShowAbout(){using(var dialog=new Form{Text="About Capital Gains & Form 8949 Manager",StartPosition=FormStartPosition.CenterParent,Size=new Size(510,420),FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,BackColor=Color.White,ShowInTaskbar=false}){var header=new Panel{Dock=DockStyle.Top,Height=91,BackColor=navy};dialog.Controls.Add(header);var title=new Label{Text="Capital Gains & Form 8949 Manager",ForeColor=Color.White,Font=new Font("Segoe UI",14,FontStyle.Bold),Location=new Point(25,18),Size=new Size(450,34)};header.Controls.Add(title);header.Controls.Add(new Label{Text="LANRERIA Incorporated  |  Version 1.7  |  Registration supported",ForeColor=Color.FromArgb(215,234,250),Font=new Font("Segoe UI",9),Location=new Point(27,55),Size=new Size(435,23)});var body=new Label{AutoSize=false,Location=new Point(28,117),Size=new Size(440,186),Font=new Font("Segoe UI",10),ForeColor=navy,Text="Prepare 2025 Form 8949 pages from manually entered or imported transactions.\r\n\r\nSupports the standard Excel template, capital-gain and loss calculations, and reporting boxes A-L.\r\n\r\n2026 output is preliminary workpaper only. Reconcile brokerage statements and adjustments before filing."};dialog.Controls.Add(body);var close=ButtonOf("Close",110,delegate{dialog.Close();},true);close.Location=new Point(356,323);dialog.Controls.Add(close);dialog.AcceptButton=close;dialog.ShowDialog(this);}}
        /// <summary>
        /// Hands the URL to the shell; any failure, such as no mail program for a mailto link, is
        /// silently ignored.
        /// </summary>
        void OpenUrl(string url){try{Process.Start(url);}catch{}}
    }
}
