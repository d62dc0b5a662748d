/*
 * Holds the layer name for fence panel length labels, which can be changed at run time.
 */
namespace Fence_Creator
{
    public static class NameManager
    {
        public static string fen_txt_layer { get; set; } = "BGH_ATT_FEN_TXT";
    }
}
