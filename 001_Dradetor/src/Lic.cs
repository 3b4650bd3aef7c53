/*
 * Decides which licensed features and machines the program may use. The private Features getter is
 * the hub. It caches one feature set per calendar day. On developer machines it grants the full
 * set; otherwise it asks DB.AcquireSession for features, status and days left. As a side effect it
 * rebuilds the allowed technologies in sTechs. The flag properties, IsAvailable, CheckFeature and
 * Engine all read through Features. IsAllowed fetches the machine list from the server once and
 * caches it, and the static constructor clears both caches when a connection is restored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Dradetor.Net;

namespace Dradetor
{
    public static class Lic
    {
        /// <summary>
        /// Granted on developer machines and to any license that carries a Nesting bit.
        /// </summary>
        private const  EFeature                            FullFeatures = EFeature.Cut      | EFeature.Bend   | EFeature.Watch
                                                                        | EFeature.JobManage | EFeature.Kit   | EFeature.Demo
                                                                        | EFeature.JobPro    | EFeature.SheetPro | EFeature.CAMPro
                                                                        | EFeature.Orders;

        // cached the first time Features is requested, see below
        private static EFeature?                           mFeatures;
        /// <summary>
        /// MinValue never equals today, so the first read of Features always evaluates.
        /// </summary>
        private static DateTime                            LastChecked = DateTime.MinValue;
        /// <summary>
        /// Computed once by Engine and never reset in this class.
        /// </summary>
        private static bool?                               mHasEngine; // cache
        /// <summary>
        /// Null means the machine list has not been fetched yet; reconnecting sets it back to null.
        /// </summary>
        private static HashSet<int>?                       sMachines;
        /// <summary>
        /// Filled only when Features evaluates, so the machine overload of IsAllowed relies on a
        /// feature property having been read first.
        /// </summary>
        private static ETech                               sTechs;

        public  static bool                                Developer => BA.DeveloperMC;
        public  static bool                                Bending   => Features.HasFlag(EFeature.Bend);
        public  static bool                                Cutting   => Features.HasFlag(EFeature.Cut);
        public  static bool                                Demo      => Features.HasFlag(EFeature.Demo);
        public  static bool                                Jobs      => Features.HasFlag(EFeature.JobManage);
        public  static bool                                JobPro    => Features.HasFlag(EFeature.JobPro);
        public  static bool                                Kitting   => Features.HasFlag(EFeature.Kit);
        public  static bool                                Watch     => Features.HasFlag(EFeature.Watch);
        public  static bool                                SheetPro  => Features.HasFlag(EFeature.SheetPro);
        public  static bool                                CAMPro    => Features.HasFlag(EFeature.CAMPro);
        public  static bool                                Orders    => Features.HasFlag(EFeature.Orders);

        public  static int                                 Expiry { get; private set; }
        public  static ERes                                Status { get; private set; }
        public  static bool                                Valid => Features != EFeature.None;

        private static EFeature                            Features // getter only
        {
            get
            {
                // if the day has changed, remove the cache to recheck
                if (LastChecked != DateTime.Today) mFeatures = null;

                // if it's already cached, just return it
                if (mFeatures.HasValue) return mFeatures.Value;
                
                // Recorded before evaluating so later calls on the same day return the cached
                // value.
                LastChecked = DateTime.Today;

                if (Developer)
                {
                    Expiry     = int.MaxValue;
                    Status     = ERes.Success;
                    mFeatures  = FullFeatures;
                }
                else
                {
                    // Set before the call, so Status still reads NotConnected if AcquireSession
                    // throws.
                    Status                     = ERes.NotConnected;
                    (EFeature features, ERes status, int daysValid) = DB.AcquireSession();
                    Status         = status;
                    mFeatures = features;
                    Expiry     = daysValid;

                    // A negative day count means expired: for example, -1 with Cut granted prints
                    // the warning once and leaves None, which makes Valid false.
                    if (Expiry < 0)
                    {
                        if (mFeatures != EFeature.None) BA.Out(EOut.Red, XLator.XL(Str.LicenseExpired));
                        mFeatures = EFeature.None;
                    }
                }

                // Any Nesting bit upgrades the license to the full set.
                if ((mFeatures & EFeature.Nesting) != EFeature.None)
                    mFeatures = FullFeatures;

                // Rebuilt from scratch each evaluation; Bending and Cutting hit the cache just
                // filled, so they do not recurse.
                sTechs = ETech.None;

                if (Bending) sTechs |= ETech.Bends;
                if (Cutting) sTechs |= ETech.Cuts;

                return mFeatures.Value;
            }
        }

        public static bool                                 Engine
        {
            get
            {
                // Needs Configured > 0 in the Engine section, a valid license and at least one
                // agent. Reading Valid may trigger the daily session request.
                bool hasEngine = mHasEngine.GetValueOrDefault();

                if (!mHasEngine.HasValue)
                    return (bool)(mHasEngine = (hasEngine                    =

                        BA.Ini["Engine"].GetN("Configured") > 0     && Valid && PX.AgentCount > 0));

                return hasEngine;
            }
        }

        public static bool                                 IsAllowed(int macid)
        {
            if (Developer) return true;

            if (sMachines == null)
            {
                // Assigned before the request, so a failed reply leaves an empty set and every
                // non-developer machine is refused until a reconnect clears it.
                sMachines              = [];

                // Payload is the product count followed by each product; SlateEntry is always
                // sent, and SlateCut only when cutting is licensed.
                List<EProduct>         list = [EProduct.SlateEntry];

                if (Cutting) list.Add (EProduct.SlateCut);

                var data = DataLib.ToB(list.Count);

                list.ForEach(x => data = data.Add(DataLib.ToB(x)));

                var (res, dat) = DB.Server.Do(EDo.GetAllowedMachines, data);

                if (res == ERes.Success)
                {
                    // The reply is a count followed by that many machine ids, read in order as pos
                    // advances.
                    int pos = 0, count = dat.ToN(ref pos);

                    for (int i = 0; i < count; i++) sMachines.Add(dat.ToN(ref pos));
                }
            }

            // An entry of 1000 in the reply allows every machine id.
            if (sMachines.Contains(1000)) return true;

            return sMachines.Contains(macid);
        }

        public static bool                                 IsAllowed(this Machine mac)
        {
            if (Developer) return true;
            // The machine's technology must be licensed before its id is checked against the list.
            if (!sTechs.HasFlag(mac.Tech)) return false;

            return IsAllowed(mac.ID);
        }

        /// <summary>
        /// Enum values without a FeatureAttribute map to None, which IsAvailable treats as always
        /// available.
        /// </summary>
        public static bool                                 CheckFeature(this Enum e)
            => IsAvailable( e.GetFeature());

        public static bool                                 IsAvailable(this EFeature f)
            => (f == EFeature.None || Features.HasFlag(f));

        private static EFeature                            GetFeature(this Enum e)
        {
            // A combined flags value renders as several names joined by commas, so no member
            // matches and the result is None.
            var info    = e.GetType().GetMember(e.ToString());

            if (info.IsBlank()) return EFeature.None;

            object[] attr = info[0].GetCustomAttributes(typeof(FeatureAttribute), true);

                    if (attr.IsBlank()) 
                return EFeature.None;
            else
                return ((FeatureAttribute)attr[0]).Feature;
        }

        public static void                                 EnsureKitting()
        {
            // Guards kitting operations by throwing instead of returning a flag.
            if (!Kitting) throw new NoLicenseException(XLator.XL(Str.FeatureNotLicensedError, Str.Assembly), EFeature.Kit);
        }

        static Lic()
        {
            // Clearing mFeatures forces Valid to query the session again at once, and the process
            // exits with -1 if no features come back.
            Hook.ConnectionRestored += () => { mFeatures = null; sMachines = null; if (!Valid) Environment.Exit(-1); };
        }
    }
}
