/*
 * Exposes a trim job to the view tree, with one TrimModelVM child for each of the job's trim
 * models.
 */
using System.Collections.Generic;

namespace Flux
{
    internal class TrimJobVM : VModel
	{
		private List<VModel> _childVMs;

        public TrimJobVM(TrimJob trimJob) : base(trimJob)
        {
        }
        public TrimJob TrimJob => (TrimJob)Obj;

		public override VModel GetChildVM(int n)
		{
			// The child list is built once, on the first request, and then reused. An index at or
			// past the count returns null.
			if (n >= (_childVMs ?? (_childVMs = GatherChildren().ToList())).Count)
				return null;
			return _childVMs[n];
		}

        private IEnumerable<VModel> GatherChildren()
		{
            foreach (var model in TrimJob.TrimModels)
            {
				yield return new TrimModelVM(model);
            }
		}
    }
}
