/*
 * Bridges API view models to the internal VModel. IVModel subclasses override the drawing, child,
 * transform and show/hide hooks, and VModelBody wraps one as a VModel, forwarding every call to
 * it. IVModel.Body links the two, so Redraw, ChildAdded and Removed act only once a body exists.
 */
using System;

namespace Flux.API
{
	public abstract class IVModel
	{
		internal VModelBody Body;

		public virtual void Draw()
			{ }

		public virtual IVModel GetChildVM(int n)
			=> null;

		public virtual Matrix3 GetXfm()
			=> null;

		protected internal virtual void OnShow()
			{ }

		protected internal virtual void OnHide()
			{ }

		protected void ChildAdded()
			=> Body?.OnChildAdded();

		public void Redraw()
			=> Body?.Redraw();

		/// <summary>
		/// Does nothing unless both the parent and this model have bodies.
		/// </summary>
		public void Removed(IVModel parent)
		{
			if(parent.Body != null)
				Body?.Removed(parent.Body.Id);
		}
	}

	//===================================

	internal class VModelBody : VModel
	{
		public readonly IVModel Model;

		private VModelBody(IVModel model)
			: base(null)
		{
			Model = model;
			model.Body = this;
		}

		/// <summary>
		/// Reuses an existing body, so a model never gets a second wrapper; null gives null.
		/// </summary>
		public static VModelBody Wrap(IVModel model)
			=> model == null
			? null
			: (model.Body ?? new VModelBody(model));

		public override void Draw()
			=> Model.Draw();

		public override VModel GetChildVM(int n)
			=> Wrap(Model.GetChildVM(n));

		public override Flux.Matrix3 GetXFM()
			=> Model.GetXfm()?.Q;

		protected override void OnHide()
			=> Model.OnHide();

		protected override void OnShow()
			=> Model.OnShow();

		public override string ToString()
			=> Model.ToString();

		public override int GetHashCode()
			=> Model.GetHashCode();

		public override bool Equals(object obj)
			=> (obj is VModelBody rbody) && (rbody.Model.Equals(Model));

		internal void OnChildAdded()
			=> ChildAdded();
	}
}
