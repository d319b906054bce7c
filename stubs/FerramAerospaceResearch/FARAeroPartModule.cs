// Stand-in for the FAR plug-in's part module, plainly: it keeps the force modifier and the shielded state it is
// given, so a print can show them. Only what the MSL code reaches by name (AeroForceModifier, SetShielded).
using System;
using UnityEngine;

namespace FerramAerospaceResearch
{
    public class FARAeroPartModule : PartModule
    {
        public bool shielded;
        public Func<Part, Vector3, Vector3> AeroForceModifier { get; set; }
        public void SetShielded(bool value) { shielded = value; }
    }
}
