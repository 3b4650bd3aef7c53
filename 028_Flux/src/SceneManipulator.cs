/*
 * Turns mouse input into view changes on one scene. The wheel zooms at the cursor position, a
 * middle drag pans and a middle double-click zooms to extents. A left press on empty space rotates
 * a 3D view, or reports an empty click in 2D. OnMouse stays registered with GLMouse until the
 * scene is disposed, while OnPan and OnRotate are registered per drag with auto-release flags.
 * Rotation angles are kept in degrees and sent to the scene as a new Viewpoint on every move.
 */
using System;
using Flux.OpenGL;

namespace Flux {
    public class SceneManipulator {

        Scene mScene;
        /// <summary>
        /// Default angles used when the scene is not a 3D projection; a 3D scene's current
        /// viewpoint replaces them.
        /// </summary>
        double mxRot = -60, mzRot = 135;
        Point3 mRotCen;

        public SceneManipulator(Scene scene) {
            GLMouse.Register(OnMouse, EMouse.Wheel | EMouse.LDown | EMouse.LClick | EMouse.LDrag | EMouse.MDown | EMouse.MDblClick );
            mScene = scene;
            scene.OnDisposed += (s, e) => GLMouse.Unregister(OnMouse);
            if (mScene.Is3DProjection) { 
                mxRot = mScene.Viewpoint.XRot;
                mzRot = mScene.Viewpoint.ZRot;
            }
        }
        private void OnMouse(EMouse evt) {
            if (mScene == null) return;
            switch (evt) {
                case EMouse.Wheel:
                    // 1.1111111111111112 is 1/0.9, so one notch each way returns to the same zoom.
                    mScene.Zoom(GLMouse.Pos, GLMouse.WheelDelta > 0 ? 1.1111111111111112 : 0.9);
                    break;
                case EMouse.MDown:
                    // OnPan is registered only for this drag and is released with the middle
                    // button.
                    GLMouse.Register(OnPan, EMouse.Move | EMouse.AutoReleaseM);
                    return;
                case EMouse.MDblClick:
                    mScene.ZoomExtents(0.2d);
                    break;
                case EMouse.LDrag:
                    StartDragging();
                    break;
                case EMouse.LDown:
                    // A press on a pickable object does not start a rotation, so the click can
                    // reach that object.
                    if (Lux.Pick() == null) StartDragging();
                    break;
                case EMouse.LClick:
                    var pd = Lux.Pick();
                    if (pd != null) {
                        if (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift) || BA.ShiftPressed) pd.Modifiers |= EModifiers.Shift;
                        if (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightCtrl)) pd.Modifiers |= EModifiers.Ctrl;
                        pd.VModel.OnClick(pd);
                    } else StartDragging();
                    break;
            }
        }

        private void StartDragging() {
            if (mScene.Is3DProjection) {
                // Starting angles and centre are captured once per drag, and OnRotate accumulates
                // from them.
                mxRot = mScene.Viewpoint.XRot;
                mzRot = mScene.Viewpoint.ZRot;
                mRotCen = mScene.RotationCenter;
                GLMouse.Register(OnRotate, EMouse.Move | EMouse.AutoRelease);
            } else
                BHub.ClickOnEmptySpace?.Invoke(GLMouse.Pos2D);
        }

        private void OnPan(EMouse evt) {
            var sz = GL.Viewport;
            var v = GLMouse.Pos - GLMouse.LastPos;
            v.X /= sz.X;
            // Motion becomes a fraction of the viewport; Y is negated because screen Y grows
            // downward.
            v.Y /= -sz.Y;
            if (mScene.Is3DProjection) {
                mScene.PanVector -= v;
            } else {
                var b2 = mScene.Bound2;
                double w = b2.Width, h = b2.Height;
                // Widens the shorter side of the bound to the viewport's aspect, so a drag across
                // the whole viewport moves the whole visible width. For example, a 10x5 bound in a
                // 400x400 viewport gives w=h=10, and a 40-pixel drag right shifts the bound by -1
                // in X.
                double asp = Math.Max(sz.X, 1f) / Math.Max(sz.Y, 1f);
                if (w / h > asp)
                    h = w / asp;
                else
                    w = h * asp;
                mScene.Bound2 = b2.Translated(-v.X * w, -v.Y * h);
            }
        }

        private void OnRotate(EMouse evt) {
            var v = GLMouse.Pos - GLMouse.LastPos;
            // k comes from the zoom factor; each pixel of motion turns the view by 1/k degrees.
            double k = 4 * (mScene.ZoomFactor.LieOn(1, 200).Clamp() * 20d + 1);
            mxRot = (mxRot + v.Y / k).D2R().NormalizeAngle().R2D();
            // Horizontal drag direction is reversed while mxRot is positive.
            var k1 = mxRot > 0 ? -1 : 1;
            mzRot = (mzRot + k1 * v.X / k).D2R().NormalizeAngle().R2D();
            double rx = mxRot, rz = mzRot;
            var rxs = rx.Round(90); var rzs = rz.Round(90);
            // Snaps only the values passed on, and only when both angles are within 5 degrees of
            // their rounded values; for example, -87 and 93 become -90 and 90. mxRot and mzRot
            // keep the unsnapped angles, so further dragging moves smoothly out of the snap.
            if (rx.EQ(rxs, 5) && rz.EQ(rzs, 5)) {
                rx = rxs;
                rz = rzs;
            }
            mScene.SetViewpoint(new Viewpoint(rx, rz), mRotCen);
        }

    }
}
