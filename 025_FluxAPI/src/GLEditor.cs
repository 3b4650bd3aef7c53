/*
 * Base class for API editors shown as the Lux UI scene. A subclass supplies its root view model
 * and builds a Scene from it; the Scene property does both lazily, placing the root under a
 * private RootVM group. While that group is shown, it turns GLMouse 2D events into EMouseEvent
 * values and offers each to the registered handlers, last registered first. It stops at the first
 * handler that returns true and reports that in GLMouse.Handled. Plugin installs the scene as
 * Lux.UIScene, and Unplug removes it and drops the cached scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Flux;
using mf;

namespace Flux.API
{
	public abstract class GLEditor
	{
		public enum EMouseEvent
		{
			Click2D,
			LDown2D,
			MDown2D,
			RDown2D,
			Move2D,
			Up2D
		}

		private class RootVM : GroupVModel
		{
			public readonly GLEditor Editor;

			public RootVM(GLEditor editor, VModel root, string vmName)
				: base(vmName, new VModel[1] { root })
			{
				Editor = editor;
			}

			protected override void OnShow()
			{
				base.OnShow();
				// The subscription follows visibility: it is added on show and removed on hide, so
				// a hidden editor gets no mouse events.
				GLMouse.Register(OnMouse, EMouse.Click2D | EMouse.LDown2D | EMouse.MDown2D | EMouse.RDown2D | EMouse.Move2D | EMouse.Up2D);
			}

			protected override void OnHide()
			{
				base.OnHide();
				GLMouse.Unregister(OnMouse);
			}

			private void OnMouse(EMouse em)
			{
				switch (em)
				{
				case EMouse.Click2D:
					Raise2DEvent(EMouseEvent.Click2D);
					break;
				case EMouse.LDown2D:
					Raise2DEvent(EMouseEvent.LDown2D);
					break;
				case EMouse.MDown2D:
					Raise2DEvent(EMouseEvent.MDown2D);
					break;
				case EMouse.RDown2D:
					Raise2DEvent(EMouseEvent.RDown2D);
					break;
				case EMouse.Move2D:
					Raise2DEvent(EMouseEvent.Move2D);
					break;
				case EMouse.Up2D:
					Raise2DEvent(EMouseEvent.Up2D);
					break;
				}

				void Raise2DEvent(EMouseEvent e)
				{
					GLMouse.Handled = Editor.Fire(e);
				}
			}
		}

		private Scene mScene;
		private int FireIndex;
		private readonly List<Func<EMouseEvent, bool>> mMouseHandlers = new List<Func<EMouseEvent, bool>>();
		private RootVM mRootVM;

		public Point2 MousePos => new Point2(GLMouse.Pos);

		public Point2 MousePos2D => new Point2(GLMouse.Pos2D);

		protected abstract string EditorName { get; }

		public Scene Scene
		{
			get
			{
				if (mScene == null)
				{
					if (mRootVM == null)
					{
						// mRootVM is kept across Unplug, so a scene rebuilt later reuses the same
						// root and the children added to it.
						mRootVM = new RootVM(this, GetRootVM(), EditorName);
					}
					mScene = MakeScene(mRootVM);
				}
				return mScene;
			}
		}

		protected GLEditor()
		{
		}

		protected abstract VModel GetRootVM();

		protected abstract Scene MakeScene(VModel root);

		private bool Fire(EMouseEvent em)
		{
			for (int i = mMouseHandlers.Count - 1; i >= 0; i--)
			{
				if (mMouseHandlers[i](em))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Does nothing until Scene has been read once, because mRootVM is created there. The same
		/// holds for RemoveVM.
		/// </summary>
		public void AddVM(IVModel vm)
		{
			mRootVM?.AddChild(VModelBody.Wrap(vm));
		}

		public void Plugin()
		{
			Lux.UIScene = Scene;
		}

		public void RegisterMouseHandler(Func<EMouseEvent, bool> handler)
		{
			// Registering the same delegate a second time is ignored.
			if (!mMouseHandlers.Contains(handler))
			{
				mMouseHandlers.Add(handler);
			}
		}

		public void RemoveVM(IVModel vm)
		{
			mRootVM?.RemoveChild(vm.Body);
		}

		public void Unplug()
		{
			// Clears Lux.UIScene only if this editor's scene is the one installed; otherwise the
			// cached scene is kept.
			if (mScene != null && Flux.Lux.UIScene == mScene.Q)
			{
				Lux.UIScene = (mScene = null);
			}
		}

		public void UnregisterMouseHandler(Func<EMouseEvent, bool> handler)
		{
			for (int i = mMouseHandlers.Count - 1; i >= 0; i--)
			{
				if (mMouseHandlers[i] == handler)
				{
					mMouseHandlers.RemoveAt(i);
					if (i < FireIndex)
					{
						FireIndex--;
					}
				}
			}
			mMouseHandlers.Remove(handler);
		}
	}
}
