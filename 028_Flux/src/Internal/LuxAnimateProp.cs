/*
 * Animates one property of an object over a set time. The constructor records the start and end
 * values and hooks NextFrame into continuous rendering. Each frame sets the property, found by
 * reflection, to the interpolated value until the time fraction reaches 1, and then unhooks
 * itself. A static set keyed by target and property name blocks a second animation of the same
 * pair while one runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Flux.Internal {

   internal class LuxAnimateProp<T> {

      static HashSet<Tuple<object,string>> sAnimations=new HashSet<Tuple<object,string>>();

      T mStart, mEnd;
      double mDuration;
      Func<T,T,double,T> mInterpolator;
      object mTarget;
      DateTime mStartTime;
      PropertyInfo mProp;
      string mPropName;
      bool miFirstFrame=true;

      public LuxAnimateProp(T from,T to,double seconds,Func<T,T,double,T> interpolator,
            object target,string propname) {
         //avoid concurrent animations
         var key=Tuple.Create(target, propname);
         // A duplicate request returns before any frame callback is hooked, so it is dropped
         // rather than queued.
         if(sAnimations.Contains(key)) return;
         else sAnimations.Add(key);
         mStart=from;
         mEnd=to;
         mDuration=seconds;
         mInterpolator=interpolator;
         mTarget=target;
         mPropName=propname;
         mProp=target.GetType().GetProperty(propname, BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic);
         mStartTime=DateTime.Now;
         Lux.StartContinuousRender(NextFrame);
         }//ctor

      void NextFrame(double elapsedSeconds) {
         if(miFirstFrame) {
            mStartTime=DateTime.Now; //ignore all time until the first frame
            miFirstFrame=false;
            }
         var t=(DateTime.Now-mStartTime).TotalSeconds/mDuration;
         t=t.Clamp();
         mProp?.SetValue(mTarget, mInterpolator(mStart, mEnd, t));
         if(t.EQ(1)) { //done
            Lux.StopContinuousRender(NextFrame);
            sAnimations.Remove(Tuple.Create(mTarget, mPropName));
            }
         Lux.Redraw();
         }//NextFrame

      }//class

   }//namespace
