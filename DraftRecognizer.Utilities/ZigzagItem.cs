/*
 * Holds index tables initialised to -2: four pairs for adjacent points and three pairs for
 * adjacent segments.
 */
namespace DraftRecognizer.Utilities
{
    public class ZigzagItem
    {
        //adjacent points
        public int[,] node =
        {
           { -2,-2},
           { -2,-2},
           { -2,-2},
           { -2,-2}
         };
        //adjacent segments
        public int[,] segment =
        {
            {-2, -2},
            {-2,-2},
            {-2,-2},
         };
    }
}
