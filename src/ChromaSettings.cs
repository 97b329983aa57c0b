/*
 * Holds chroma-key options as public fields with defaults: off, a green key colour, a dark
 * background colour and no background file.
 */
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace TalvoVex.Native
{
    public sealed class ChromaSettings
    {
        public bool enabled = false; public string keyColor = "#00ff00"; public string backgroundColor = "#202838"; public string backgroundFile = ""; public double tolerance = 55; public double softness = 30; public double spill = 50;
    }
}
