/*
 * Names the three axes; every longer or shorter alias shares one of their values.
 */
namespace Flux {

   public enum EAxis { X, Y, Z, XAxis = X, YAxis = Y, ZAxis = Z, ZAx = Z }//enum

   }//namespace
