using System;
using UnityEngine;

namespace Drasario.Graphics
{
   
   /// <summary>
   /// For each bit that represents a shading model in the g-buffer, there is a specific shading model set in Unity Editor (it is customizable).
   /// </summary>
   [Serializable]
   public struct ShadingModelDescriptor
   {
      public  string   Name;

      /// <summary>
      /// Index 0 is left out of the range because it matches ShadingModel.None.
      /// </summary>
      [Range(1, 15)]
      public  int      BitIndex;

   }
}
