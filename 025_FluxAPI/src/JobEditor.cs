/*
 * Opens an engine job editor for a NestJob and hands it to Hub.Edit. Close goes through
 * Sys.CloseEditor with the original job.
 */
using Flux;
using mf;

namespace Flux.API
{
	public class JobEditor
	{
		internal Flux.JobEditor Q;

		internal NestJob J;

		public NestJob Job => NestJob.Wrap(Q.Job);

		public bool IsActive => Flux.JobEditor.Current == Q;

		public JobEditor(NestJob job)
		{
			J = job;
			Q = new Flux.JobEditor(job.Q);
			Hub.Edit(Q);
		}

		public void Close()
		{
			Sys.CloseEditor(J);
		}

		public void Activate(bool active)
		{
			Q.Activate(active);
		}

		public void SetCurrentTab(ETab tab)
		{
			// The tab is passed to the engine as its numeric value.
			Q.SetCurrentTab((int)tab);
		}
	}

}
