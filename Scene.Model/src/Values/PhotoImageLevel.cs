/*
 * Flags for image levels: Pixnail is bit 5 (32), Original is bit 15 (32768), and Max equals
 * Original.
 */
using System;

namespace Scene.Model.Values
{

    [Flags]
    public enum PhotoImageLevel
    {

        None = 0,
        
        Pixnail     = 1 << 5,
        Original    = 1 << 15,
        Max         = Original

    }
}
