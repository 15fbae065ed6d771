/*
 * Shows the window where the user picks the operation CSV, starts the statistics run and follows
 * its progress. StartRun builds an error log, a progress reporter and a StatisticsRun for each
 * run, executes it on a worker thread and writes the outcome to the status line. SetRunning flips
 * a running flag that UpdateControls reads to lock or unlock the inputs, and it also drives the
 * elapsed-time timer. The specification store is opened once and shared by all later runs until
 * the form is disposed.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using Calrirel.Domain;
using Calrirel.Report;
using Calrirel.Specification;

namespace Calrirel.App;

public sealed class MainForm: Form
{
    private const string WebsiteUrl="https://www.belravan.de/software/calrirel-report-tool/";
    private const string LogoResource="Calrirel.App.Resources.belravan-logo.png";
    private const string TimePrefix="Zeit bisher: ";
    private const string ZeroTime="00:00:00";
    private static readonly Color Brand=Color.FromArgb(169,201,56);
    private static readonly Color BrandBorder=Color.FromArgb(148,181,42);
    private static readonly Color Ink=Color.FromArgb(26,29,33);
    private readonly AppSettings _settings;
    private readonly RunArguments _arguments;
    private readonly Label _title=new(){Text="CALRIREL-Leistungsstatistik",AutoSize=true,Anchor=AnchorStyles.Bottom|AnchorStyles.Left};
    private readonly Label _status=new(){AutoSize=false,AutoEllipsis=true,TextAlign=ContentAlignment.MiddleLeft,Dock=DockStyle.Fill};
    private readonly LinkLabel _openReport=new(){Text="Excel-Bericht öffnen",AutoSize=true,Visible=false,Anchor=AnchorStyles.Right};
    private readonly ProgressBar _bar=new(){Dock=DockStyle.Fill,Style=ProgressBarStyle.Continuous,Margin=new(3,8,3,8)};
    private readonly Label _percent=new(){AutoSize=false,Width=48,TextAlign=ContentAlignment.MiddleRight,Anchor=AnchorStyles.Right};
    private readonly Label _elapsed=new(){AutoSize=true,Anchor=AnchorStyles.Right};
    private readonly Label _fileLabel=new(){Text="&Datei:",AutoSize=true,Anchor=AnchorStyles.Left};
    private readonly TextBox _path=new(){Dock=DockStyle.Fill,AccessibleDescription="Operationsdaten als CSV-Datei auswählen …",AccessibleName="Datei"};
    private readonly Button _browse=new(){Text="Durchsuchen …",AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,MinimumSize=new(88,0),AccessibleName="Datei auswählen"};
    private readonly Button _start=new(){Text="&Start",AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,MinimumSize=new(88,0),FlatStyle=FlatStyle.Flat,BackColor=Brand,ForeColor=Ink};
    private readonly Button _cancel=new(){Text="&Abbrechen",AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,MinimumSize=new(88,0),Enabled=false};
    private readonly Label _outputLabel=new(){Text="Ausgabe&verzeichnis:",AutoSize=true,Anchor=AnchorStyles.Left};
    private readonly TextBox _output=new(){Dock=DockStyle.Fill,ReadOnly=true,TabStop=false,AccessibleName="Ausgabeverzeichnis"};
    private readonly Button _openOutput=new(){Text="Öffnen",AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,MinimumSize=new(88,0),Enabled=false,AccessibleName="Ausgabeverzeichnis öffnen"};
    private readonly PictureBox _logo=new(){Size=new(120,58),SizeMode=PictureBoxSizeMode.Zoom,TabStop=false,Anchor=AnchorStyles.Bottom|AnchorStyles.Right,Cursor=Cursors.Hand};
    private readonly StatusStrip _footer=new(){SizingGrip=false};
    private readonly System.Windows.Forms.Timer _elapsedTimer=new(){Interval=1000};
    private readonly ToolTip _tooltip=new();
    private readonly Font _titleFont;
    private readonly Font? _startFont;
    private readonly Image _logoImage;
    /// <summary>
    /// Null until the first run opens it; later runs reuse it.
    /// </summary>
    private SqliteSpecificationStore? _store;
    private DateTime _runStarted;
    /// <summary>
    /// Path of the last successful report, opened by the report link.
    /// </summary>
    private string _reportPath="";
    /// <summary>
    /// Non-null only while a run is active, which is how CancelRun tells whether there is anything
    /// to cancel.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    private bool _running;

    public MainForm(AppSettings settings,RunArguments arguments)
    {
        _settings=settings;
        _arguments=arguments;
        _path.Text=arguments.InputPath;
        _titleFont=new("Segoe UI Semibold",15,GraphicsUnit.Point);
        _title.Font=_titleFont;
        _status.Height=_status.Font.Height+6;
        _elapsed.Text=TimePrefix+ZeroTime;
        // A command-line input fills the output box at once; otherwise it stays empty until the
        // first run.
        _output.Text=arguments.InputPath.Length>0?RunSetup.OutputDirectory(_settings,_arguments,arguments.InputPath):"";
        _logoImage=LoadLogo();
        _logo.Image=_logoImage;
        _openOutput.MinimumSize=new(_browse.PreferredSize.Width,0);
        _startFont=new(_start.Font,FontStyle.Bold);
        _start.Font=_startFont;
        _start.FlatAppearance.BorderColor=BrandBorder;
        _start.FlatAppearance.MouseOverBackColor=BrandBorder;
        _start.FlatAppearance.MouseDownBackColor=BrandBorder;

        Text="CALRIREL-Leistungsstatistik";
        // Sized to its font-scaled content, not resizable, and never narrower than the minimum
        // width set below.
        AutoScaleMode=AutoScaleMode.Font;
        // Not auto-sized: Mono sizes an auto-sized form to its borders alone; ClientSize is set from
        // the page below.
        AutoSizeMode=AutoSizeMode.GrowAndShrink;
        FormBorderStyle=FormBorderStyle.FixedDialog;
        MaximizeBox=false;
        StartPosition=FormStartPosition.CenterScreen;
        MinimumSize=new(760,0);
        // Enter starts a run and Escape goes to Cancel, which CancelRun ignores while idle.
        AcceptButton=_start;
        CancelButton=_cancel;

        var heading=new TableLayoutPanel{ColumnCount=2,RowCount=1,Dock=DockStyle.Fill,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Margin=new(0,0,0,16)};
        heading.ColumnStyles.Add(new(SizeType.Percent,100));
        heading.ColumnStyles.Add(new(SizeType.AutoSize));
        heading.Controls.Add(_title,0,0);
        heading.Controls.Add(_logo,1,0);

        // Top, not Fill: Mono grows a group box without end around a filled child.
        var inputGrid=new TableLayoutPanel{ColumnCount=3,RowCount=2,Dock=DockStyle.Top,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Padding=new(8)};
        inputGrid.ColumnStyles.Add(new(SizeType.AutoSize));
        inputGrid.ColumnStyles.Add(new(SizeType.Percent,100));
        inputGrid.ColumnStyles.Add(new(SizeType.AutoSize));
        inputGrid.Controls.Add(_fileLabel,0,0);inputGrid.Controls.Add(_path,1,0);inputGrid.Controls.Add(_browse,2,0);
        inputGrid.Controls.Add(_outputLabel,0,1);inputGrid.Controls.Add(_output,1,1);inputGrid.Controls.Add(_openOutput,2,1);

        var progressGrid=new TableLayoutPanel{ColumnCount=3,RowCount=2,Dock=DockStyle.Top,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Padding=new(8)};
        progressGrid.ColumnStyles.Add(new(SizeType.Percent,100));
        progressGrid.ColumnStyles.Add(new(SizeType.AutoSize));
        progressGrid.ColumnStyles.Add(new(SizeType.AutoSize));
        progressGrid.Controls.Add(_bar,0,0);progressGrid.Controls.Add(_percent,1,0);progressGrid.Controls.Add(_elapsed,2,0);
        // The status text spans the bar and percent columns, leaving the third column for the
        // report link below the elapsed time.
        progressGrid.Controls.Add(_status,0,1);progressGrid.SetColumnSpan(_status,2);progressGrid.Controls.Add(_openReport,2,1);

        // Right-to-left flow puts Cancel, added first, at the far right with Start to its left.
        var buttons=new FlowLayoutPanel{FlowDirection=FlowDirection.RightToLeft,Dock=DockStyle.Fill,WrapContents=false,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Margin=new(0,4,0,0)};
        buttons.Controls.Add(_cancel);
        buttons.Controls.Add(_start);

        var page=new TableLayoutPanel{ColumnCount=1,RowCount=4,Dock=DockStyle.Top,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Padding=new(20,16,20,16)};
        page.Controls.Add(heading,0,0);
        page.Controls.Add(new GroupBox{Text="Auswahl der Daten",AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Dock=DockStyle.Fill,Controls={inputGrid}},0,1);
        page.Controls.Add(new GroupBox{Text="Fortschritt",AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Dock=DockStyle.Fill,Controls={progressGrid}},0,2);
        page.Controls.Add(buttons,0,3);

        // Empty when the assembly carries no informational version attribute.
        var info=Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion??"";
        var website=new ToolStripStatusLabel("belravan.de/software/calrirel-report-tool"){IsLink=true};
        _footer.Items.Add(new ToolStripStatusLabel("Ansprechpartner: Jana Beispiel"){Spring=true,TextAlign=ContentAlignment.MiddleLeft});
        _footer.Items.Add(website);
        _footer.Items.Add(new ToolStripStatusLabel("Version "+info));
        Controls.Add(page);Controls.Add(_footer);
        ClientSize=new(page.PreferredSize.Width,page.PreferredSize.Height+_footer.Height);

        UpdateControls();
        _browse.Click+=BrowseForInput;
        _start.Click+=StartRun;
        _cancel.Click+=CancelRun;
        _openOutput.Click+=(_,_)=>Open(_output.Text);
        _openReport.LinkClicked+=(_,_)=>Open(_reportPath);
        _path.TextChanged+=(_,_)=>UpdateControls();
        website.Click+=(_,_)=>Open(WebsiteUrl);
        _logo.Click+=(_,_)=>Open(WebsiteUrl);
        // Ticks once a second, and only while SetRunning keeps the timer started.
        _elapsedTimer.Tick+=(_,_)=>SetElapsed(Elapsed());
    }

    protected override void Dispose(bool disposing)
    {
        // Fonts and logo are released after the base has disposed the controls that still use
        // them.
        if(disposing)
        {
            _store?.Dispose();
            _tooltip.Dispose();
            _elapsedTimer.Dispose();
        }
        base.Dispose(disposing);
        if(disposing)
        {
            _titleFont.Dispose();
            _startFont?.Dispose();
            _logoImage.Dispose();
        }
    }

    /// <summary>
    /// Copies the embedded image into a new Bitmap so it stays valid after the resource stream is
    /// closed; throws when the resource is missing.
    /// </summary>
    private static Image LoadLogo()
    {
        using var stream=typeof(MainForm).Assembly.GetManifestResourceStream(LogoResource)??throw new InvalidOperationException("Das belravan-Logo ist nicht eingebettet.");
        using var original=Image.FromStream(stream);
        return new Bitmap(original);
    }

    private void BrowseForInput(object? sender,EventArgs e)
    {
        using var dialog=new OpenFileDialog{Filter="Schnittstellendatei (*.csv;*.txt)|*.csv;*.txt|Alle Dateien (*.*)|*.*"};
        if(dialog.ShowDialog(this)==DialogResult.OK)_path.Text=dialog.FileName;
    }

    private void CancelRun(object? sender,EventArgs e)
    {
        // Repeated clicks or Escape presses after the first cancel do nothing.
        if(_cancellation is null || _cancellation.IsCancellationRequested)return;
        _cancellation.Cancel();
        SetStatus("Abgebrochen.");
    }

    /// <summary>
    /// The run executes on a thread-pool thread so the window stays responsive; every outcome ends
    /// in the finally block, which returns the form to idle.
    /// </summary>
    private async void StartRun(object? sender,EventArgs e)
    {
        var input=_path.Text;
        // A missing file is rejected before any state changes, so no directory or error file is
        // created.
        if(!File.Exists(input)){Warn("Die ausgewählte Datei existiert nicht!");return;}
        var output=RunSetup.OutputDirectory(_settings,_arguments,input);
        _output.Text=output;
        // Created before SetRunning enables Cancel, so a click always finds a source.
        _cancellation=new CancellationTokenSource();
        SetRunning(true);
        try
        {
            // Creates the output directory and truncates its error file; disposed when the try
            // block is left.
            using var log=new ErrorFileWriter(output);
            var progress=new UiProgressReporter(this,_bar,_percent,_status);
            // Opened on the UI thread; a failure lands in the general catch below.
            _store??=SqliteSpecificationStore.OpenExtracted(RunSetup.LocalAppDataRoot);
            var run=RunSetup.Create(_arguments,_store,log,progress);
            // The token lets Task.Run skip work cancelled before it starts and is handed to the
            // run; the await resumes on the UI thread.
            var result=await Task.Run(()=>run.Run(input,output,_arguments.ExcelExport,_cancellation.Token),_cancellation.Token);
            if(result.Succeeded)
            {
                // The report file name is fixed; its directory is taken from the result.
                _reportPath=Path.Combine(result.OutputDirectory,StatisticsRun.ReportFileName);
                SetStatus("Die THG-Leistungsstatistik befindet sich in "+_reportPath);
                _openReport.Visible=true;
            }
            else SetStatus("Fehler beim Einlesen der Daten, Fehlerdatei: "+Path.Combine(output,ErrorFileWriter.FileName),true);
        }
        catch(OperationCanceledException)
        {
            SetStatus("Abgebrochen.");
        }
        catch(Exception exception)
        {
            // Any other failure, such as opening the store or the error file, goes to a message
            // box instead of the status line.
            MessageBox.Show(this,exception.Message,Text,MessageBoxButtons.OK,MessageBoxIcon.Error);
        }
        finally
        {
            // Disposing and clearing the source marks the form idle for CancelRun.
            SetRunning(false);
            SetElapsed(ZeroTime);
            _cancellation.Dispose();
            _cancellation=null;
        }
    }

    /// <summary>
    /// Starting clears the bar, percent and report link, records the start time and starts the
    /// timer; stopping only halts the timer and leaves the last progress and status visible.
    /// </summary>
    private void SetRunning(bool running)
    {
        _running=running;
        _cancel.Enabled=running;
        UpdateControls();
        if(running)
        {
            _bar.Value=0;
            _percent.Text="";
            _openReport.Visible=false;
            SetElapsed(ZeroTime);
            _runStarted=DateTime.Now;
            _elapsedTimer.Start();
            SetStatus("Die Datei wird eingelesen...");
        }
        else _elapsedTimer.Stop();
    }

    private void UpdateControls()
    {
        _path.Enabled=!_running;
        _browse.Enabled=!_running;
        // Start needs a non-blank path, so a path of only spaces keeps it disabled; whether the
        // file exists is checked only on click.
        _start.Enabled=!_running&&_path.Text.Trim().Length>0;
        // Open needs the shown output directory to exist on disk.
        _openOutput.Enabled=!_running&&Directory.Exists(_output.Text);
        // Enabled, Start is flat in brand colors; disabled, it takes the standard system look with
        // gray text.
        _start.FlatStyle=_start.Enabled?FlatStyle.Flat:FlatStyle.Standard;
        _start.UseVisualStyleBackColor=!_start.Enabled;
        if(_start.Enabled)
        {
            _start.BackColor=Brand;
            _start.ForeColor=Ink;
        }
        else _start.ForeColor=SystemColors.GrayText;
    }

    private void SetElapsed(string time)=>_elapsed.Text=TimePrefix+time;

    /// <summary>
    /// Formats the time since the run started as hh:mm:ss, e.g. 3725 seconds gives 01:02:05.
    /// </summary>
    private string Elapsed()
    {
        var elapsed=DateTime.Now-_runStarted;
        return $"{elapsed.Hours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";
    }

    /// <summary>
    /// Shell execution opens a folder, a file or a URL with its default handler; if nothing can be
    /// started, an error status appears instead of an exception.
    /// </summary>
    private void Open(string target)
    {
        try
        {
            Process.Start(new ProcessStartInfo(target){UseShellExecute=true});
        }
        catch(Win32Exception)
        {
            SetStatus("Konnte nicht geöffnet werden: "+target,true);
        }
    }

    private void SetStatus(string text,bool error=false)
    {
        // The tooltip repeats the full text, which the label may cut off with an ellipsis.
        _status.ForeColor=error?Color.FromArgb(196,43,28):SystemColors.ControlText;
        _status.Text=text;_tooltip.SetToolTip(_status,text);
    }

    private void Warn(string message)=>MessageBox.Show(this,message,Text,MessageBoxButtons.OK,MessageBoxIcon.Warning);
}
