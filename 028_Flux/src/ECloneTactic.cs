namespace Flux {

   /// <summary>How to handle object references in-between</summary>
   internal enum ECloneTactic {
      Unset,
      DeepCopy, //Clone immutable instance -> mutable counterpart
      CopyArray, //Construct new instance and populate its array
      CopyConstruct, //as advertised
      Skip,
      ShallowCopy, //as advertised
      /// <summary>
      /// The order follows the declarations, so inserting a value changes the numbers of those
      /// after it.
      /// </summary>
      Uplink
      }//enum

   }//namespace
