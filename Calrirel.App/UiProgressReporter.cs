/*
 * Shows progress reported from any thread by posting each update to the owning control's UI
 * thread.
 */
using Calrirel.Domain;
using System.Globalization;

namespace Calrirel.App;

public sealed class UiProgressReporter(Control owner,ProgressBar bar,Label percent,Label status): IProgressReporter
{
    public void Report(string caption,long current,long total)
    {
        if(owner.IsDisposed||!owner.IsHandleCreated)return;
        owner.BeginInvoke(()=>
        {
            if(total>0&&total<=int.MaxValue)bar.Maximum=(int)total;
            bar.Value=(int)Math.Clamp(current,bar.Minimum,bar.Maximum);
            // Integer percent, e.g. current 250 of total 1000 gives 25 %; empty when total is
            // zero.
            percent.Text=total>0?(100*Math.Clamp(current,0,total)/total).ToString(CultureInfo.InvariantCulture)+" %":"";
            status.Text=caption;
        });
    }
}
