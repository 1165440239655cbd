using System.Collections.Generic;
using Inventor;

namespace Calsavel
{
    /// <summary>
    /// Faces starts empty, never null. Rows are editable unless Editable is set to false.
    /// </summary>
    public sealed class BRow
    {
        public string Key; public string Kind; public string Label; public int Indent;
        public SurfaceBody Body; public Edge Edge; public string Side;
        public Roles.Tag Tag; public string Default;
        public string TypeText, ValueText, DirText;
        public List<Face> Faces = new List<Face>();
        public string Dot = "·";
        public bool Editable = true;
        // the outward normal of the row's face, null when it could not be classified
        public double[] OutNormal;
        // the area of the openings in this face
        public double OpeningArea;
    }
}
