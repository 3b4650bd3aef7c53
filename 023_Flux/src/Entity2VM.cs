/*
 * Base view model for drawing entities: it sets the shared layer, colour and line type before
 * subclasses draw, chooses a ghosted mood for hidden layers, and tracks the skin, calling
 * SkinChanged on change. Make maps each entity to its matching view model, returning null for
 * types it does not handle.
 */
namespace Flux
{
   abstract class Entity2VM : VModel
   {
      private readonly Entity2 mEnt;
      private EPartView mSkin = EPartView.Drawing;

      protected Entity2VM(Entity2 ent) : base(ent)
      {
         mEnt = ent;
      }

      public override void Draw()
      {
         var l = mEnt.Layer;
         Lux.Layer = ELayer.Xform;
         // Color32.Nil means the entity has no colour of its own and takes the layer colour.
         Lux.Color = mEnt.Color == Color32.Nil ? l.Color : mEnt.Color;
         Lux.Linetype = l.LineType;
      }

      public static Entity2VM Make(Entity2 ent)
      {
         // Dimensions are matched by a type test, which also covers derived types, before the
         // exact-name switch.
         var dim = ent as E2Dimension;
         if (dim != null)
            return new E2DimensionVM(dim);

         // Matching on the runtime type name is exact, so derived entity types land in default and
         // return null; callers must allow for that.
         switch (ent.GetType().Name)
         {
            case "E2Pline": return new E2PlineVM((E2Pline)ent);
            case "E2Point": return new E2PointVM((E2Point)ent);
            case "E2Solid": return new E2SolidVM((E2Solid)ent);
            case "E2Spline": return new E2SplineVM((E2Spline)ent);
            case "E2Text": return new E2TextVM((E2Text)ent);
            case "E2Insert": return new E2InsertVM((E2Insert)ent);
            case "E2Bendline": return new E2BendlineVM((E2Bendline)ent);
            case "E2Profile": return new E2ProfileVM((E2Profile)ent);
            default: return null;
         }
      }

      public override EMood Mood
      {
         // Entities on invisible layers are ghosted rather than hidden.
         get { return mEnt.Layer.Visible ? base.Mood : EMood.Ghosted3; }
      }

      public EPartView Skin
      {
         protected get { return mSkin; }
         set
         {
            if (mSkin != value)
            {
               mSkin = value;
               SkinChanged();
            }
         }
      }

      protected virtual void SkinChanged() { }
   }
}
