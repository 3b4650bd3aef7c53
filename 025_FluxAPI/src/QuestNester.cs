/*
 * Drives a Flux.NestJob.AutoRewinder for one job and one sheet. Start runs it directly. StartAsync
 * runs it on a worker task, with a 200 ms timer that stops it once late-stage computing has gone
 * on longer than timeToRun. ApplyResult passes null to the rewinder's ApplyResult.
 */
using Flux;
using System;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;

namespace Flux.API
{
    public class QuestNester
	{
		public readonly NestJob Job;
		public readonly NestSheet Sheet;

		private Flux.NestJob.AutoRewinder mAR;
		private Timer mTimer;

		public QuestNester(NestJob job, NestSheet sheet)
		{
			Job = job;
			Sheet = sheet;
			mAR = new Flux.NestJob.AutoRewinder(job.Q, sheet.Q);
		}

		public bool IsInLateStageComputing => mAR.IsInLateStageComputing;

		public TimeSpan TimeElapsedSinceLateStageComputingCommenced => mAR.TimeSinceLateStageComputingCommenced;

		public double SheetUsage => mAR.SheetUsage;

		public void Start() => mAR.Start(true);

		public Task StartAsync(TimeSpan timeToRun)
		{
			mTimer = new Timer(200.0) { AutoReset = true };
			mTimer.Elapsed += async (a, b) =>
			{
				// The timer stops itself before awaiting StopAsync, so later ticks do not request
				// another stop.
				if (mAR.TimeSinceLateStageComputingCommenced > timeToRun)
				{
					((Timer)a).Stop();
					await mAR.StopAsync();
				}
			};

			return Task.Run(() =>
			{
				mTimer.Start();
				// The timer is stopped, disposed and cleared once mAR.Start returns.
				mAR.Start(true);
				mTimer.Stop();
				mTimer.Dispose();
				mTimer = null;
			});
		}

		public void Stop() => mAR.Stop();

		public async Task StopAsync() => await mAR.StopAsync();

		public void ApplyResult() => mAR.ApplyResult(null);
	}
}
