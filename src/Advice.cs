/*
 * Turns problem messages into a plain explanation and a suggested fix by testing them against an
 * ordered table of regular expressions; the first pattern that matches decides. For returns the
 * (why, fix) pair, and Explain puts that pair under the original message as indented "Why:" and
 * "Fix:" lines. The only state is the read-only static table, so the calls need no set-up and can
 * be made in any order.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace Calsavel;

/// <summary>
/// Patterns starting with ^ must match from the start of the message, and the others may match
/// anywhere in it. "^not set$" is anchored at both ends, so it fires only for the exact text "not
/// set", not for longer messages that contain those words. Because the lookup takes the first hit
/// in array order, a message that fits two patterns gets the earlier row. A new row inserted above
/// an existing one can therefore change the advice that messages already matching further down
/// receive. Every row has a non-null Why and Fix.
/// </summary>
public static class Advice
{
    // Regex → (why, fix), matched case sensitive anywhere in the message.
    static readonly (string Pattern, string Why, string Fix)[] Table = {
        ("^The part has no bodies", "There is nothing to simulate.",
         "Model the part (and, for 'my own box', the fluid box) as solid bodies in this part."),
        ("is a fluid region, but this study lets Calsavel build",
         "When Calsavel builds the fluid itself, a modelled fluid body would be meshed twice.",
         "Go to Geometry: choose 'I've modelled the fluid myself as a separate body' and pick that body, or set it to Solid body or 'Shall be excluded from study'."),
        ("surrounds the other bodies but is a solid body",
         "A body around all the others is usually the air or water you modelled. As a solid body it is meshed as a solid block, and the forces are the block's, not your part's.",
         "Go to Geometry and choose 'I've modelled the fluid myself as a separate body' with that body. If it really is a solid (a housing), keep it and ignore this note."),
        ("^Flow inside a part needs the fluid modelled as a separate body",
         "Calsavel meshes the fluid you model; it no longer closes openings by itself.",
         "In Inventor: a block over the cavity, Combine → Cut with the part, keep the tool body. Then Go to Geometry and pick it as the fluid body; tag its end faces Inlet and Outlet in Boundaries."),
        ("has \\d+ separate pieces",
         "Each piece would be meshed as its own fluid region; the slivers outside the part carry no real flow.",
         "Delete the pieces that are not the fluid (Inventor: Delete Face with 'Delete lump', or Split → Remove), then check again."),
        ("^Openings from an older Calsavel version",
         "Opening tags close a cavity with lids, which Calsavel no longer does.",
         "Go to Boundaries and remove the opening rows; model the fluid as a separate body instead."),
        ("^No body is the fluid region", "This study uses a modelled fluid region, but no body has that role.",
         "Go to Geometry and pick the body that is your fluid volume."),
        ("^Inlet, outlet or open faces on a solid body", "Inlets and outlets bound the fluid; on a solid body they are not used.",
         "Go to Boundaries, select the face group under the solid body and press Remove; set the inlet/outlet on the fluid region instead."),
        ("face\\(s\\) of the solid bodies are set to slip or ground", "Calsavel solves every solid face as a no-slip wall.",
         "Set those faces back to Wall, or leave them: they are solved as no-slip walls."),
        ("^The wind profile \\(EN 1991-1-4\\) needs", "The EN 1991-1-4 profile describes wind over the ground; without a ground it has no meaning.",
         "Go to Boundaries and set the floor (or the bottom face of the fluid box) to Ground with its terrain category, or use a uniform inlet velocity."),
        ("^The basic wind velocity v_b,0", "Without wind there is no flow to compute.",
         "Go to Boundaries and enter v_b,0 from the national wind map (e.g. 25 m/s = 56 mph)."),
        ("^The inlet direction points out of the fluid region", "Flow must enter the fluid region through the inlet.",
         "Go to Boundaries, select the inlet and choose 'Normal to the face', or pick an edge/axis again (Calsavel points it into the fluid)."),
        ("^All outlets must have the same pressure", "Calsavel gives all outlets one pressure.",
         "Go to Boundaries and give every outlet the same pressure (0 is usual: ambient)."),
        ("^The inlet must be one outer side of the fluid box", "The modelled box takes its inlet on one of its six sides.",
         "Go to Boundaries and keep Inlet on the faces of one side only."),
        ("outer face\\(s\\) of the fluid region are not set: treated as Wall",
         "An outer face without a type is a solid wall, which is right for a closed duct but rarely for open air.",
         "Go to Boundaries and walk the fluid region's rows: typically Outlet behind the part, Slip/symmetry or Open on the sides and top, Ground at the bottom."),
        ("^The wind profile is for wind over the ground", "Inside a part there is no terrain.",
         "Go to Boundaries and give the inlet a velocity or a flow rate."),
        ("^Inside a part the flow enters along the inlet's normal", "The duct case builder takes the flow along the opening's normal.",
         "Nothing to do; set the direction to 'Normal to the face' to clear this note."),
        ("^Inlet/outlet tags are not used with the automatic fluid region", "The wind is set on the fluid region's sides here; face tags would contradict it.",
         "Go to Boundaries and remove those face types."),
        ("^Openings are tagged, which only applies to internal flow", "Openings close a cavity for internal flow; with external flow they are meaningless.",
         "Remove the openings in Boundaries, or choose 'Inside my part' in Geometry."),
        ("^Wind velocity must be greater than 0", "Without wind there is no flow to compute.",
         "Go to Boundaries and enter the wind velocity on the upstream side."),
        ("^Internal flow supports one fluid body", "v0.x meshes one connected fluid region.",
         "Keep one body as the fluid region in Geometry (merge the others in Inventor if they belong to the same flow)."),
        ("^Both a fluid body and tagged openings found", "Two ways of defining the same flow region would conflict.",
         "Either tag the fluid body's end faces (and remove the opening tags), or set the fluid body to Solid and keep the openings."),
        ("^Ground is an external-flow boundary", "Ground means 'the earth under a wind flow'; inside a duct a wall is a wall.",
         "Go to Boundaries, select the face and choose Wall."),
        ("^No openings tagged yet", "Calsavel needs to know where the fluid enters and leaves before it can close the cavity.",
         "Go to Boundaries, press 'Pick an opening edge…' and click the inner rim of each pipe end; set Inlet or Outlet."),
        ("is not a flat closed loop", "Lids can only close flat openings.",
         "Pick the rim edge of a flat end face. For a slanted or curved opening, model a thin fluid body instead and tag its end face."),
        ("^Exactly one inlet (face )?is needed", "The solver needs one place where the flow velocity is prescribed.",
         "Go to Boundaries: keep Inlet on one row; set the others to Outlet or not set."),
        ("^Inlet velocity must be greater than 0", "A zero or negative inlet velocity gives no flow (or flow the wrong way).",
         "Go to Boundaries, select the inlet row and type the velocity (or flow rate) in the value box."),
        ("^At least one (O|o)utlet", "The flow must be able to leave the domain somewhere.",
         "Go to Boundaries and set the row where the flow leaves to Outlet (or Open for an open boundary)."),
        ("bodies are marked Fluid", "One fluid region per study.",
         "In Geometry, keep exactly one fluid region."),
        ("^Inlet/outlet/open/slip/ground tags found on", "Only the fluid body's faces bound the flow; tags on other bodies are ignored and confusing.",
         "Click 3 and remove those tags; the solid bodies' faces are walls automatically."),
        ("^No faces of the fluid body are tagged yet", "Without inlet and outlet the flow has no direction.",
         "Click 3 and give the fluid box faces their types (inlet where the flow comes in, outlet/open on the far sides)."),
        ("^No faces are tagged yet", "Without inlet and outlet the flow has no direction.",
         "Click 3 and give the fluid box faces their types; untagged outer faces show red."),
        ("^Domain tags found on", "Only one body can be the fluid body.",
         "In 1 Geometry make the fluid box the fluid body and the other bodies solid or left out."),
        ("^No solid body found", "There is nothing inside the fluid box to compute forces on.",
         "Add the part as a separate solid body (Inventor: New Solid), with its role Solid body in Geometry."),
        ("is not a box with 6 flat outer faces", "'My own box' must be a rectangular block.",
         "Model the fluid as a rectangular block around the solid bodies, or choose 'Calsavel builds the fluid around my part' in Geometry and set the box to 'Shall be excluded from study'."),
        ("outer face\\(s\\) of the fluid body have no tag", "Every outer face of the fluid box needs a boundary type, or the solver cannot close the problem.",
         "Click 3 and click the red faces: typically Outlet behind the part, Slip/Symmetry on the sides and top, Ground at the bottom."),
        ("^Only one ground face is allowed", "There is one ground under the wind.",
         "Keep Ground on the bottom face; set the others to Slip/symmetry or Open."),
        ("^The ground must be an outer face", "The ground is the bottom of the fluid box.",
         "Move the Ground tag to the bottom face of the fluid box."),
        ("must be on the outer box faces, not inside the fluid region", "Faces inside the fluid region are the solid bodies' surfaces.",
         "Go to Boundaries and set those faces back to not set."),
        ("^confirm the flow type", "Calsavel guessed the flow type from the bodies; a wrong guess sets up the wrong study.",
         "Open 1 Geometry, check where the fluid is and press OK."),
        ("^no role yet", "Each body must be either the fluid or a solid body.",
         "Open 1 Geometry and set the role of each body."),
        ("^exactly one Fluid body needed", "'My own box' needs your fluid box marked as Fluid.",
         "Open 1 Geometry and make the fluid box the fluid body."),
        ("^no Fluid body with the automatic fluid region", "Calsavel builds the fluid region itself.",
         "Open 1 Geometry and set all bodies to Solid body."),
        ("^not set$", "The solver needs to know steady vs transient and how long to run.",
         "Open 5 Run and press OK (the defaults are fine for a first run)."),
        ("^open Geometry and say where the fluid is", "Calsavel does not guess which body is the fluid.",
         "Go to Geometry, choose where the fluid is, check the bodies' roles and press OK."),
        ("^no job submitted", "Nothing has been meshed or solved yet.",
         "Click 6: check the estimate and send the study (try 'Quick look' first)."),
        ("^set-up changed since the last job", "The last run belongs to a different geometry or settings.",
         "Click Run again to run the current set-up."),
        ("^waiting for results", "The solver has not finished yet.",
         "Wait for the estimated time, then open 6 Post-processing."),
        ("^not closed solids", "Open surfaces have no inside, so the mesher cannot tell fluid from solid.",
         "In Inventor, close the surfaces (Stitch) into solids, or use solid features."),
        ("small detail\\(s\\) narrower than the mesh cell",
         "Features smaller than a cell (small fillets, chamfers, narrow strips) cannot be resolved; the mesher rounds them off. For overall forces and pressure drops this is normally fine.",
         "Nothing to do. If such a detail matters for your question (e.g. a sharp edge that sets where the flow separates), choose Fine in 4 Mesh, or remove tiny cosmetic fillets in a simulation copy of the part."),
        ("touch or overlap: they are meshed as one solid",
         "The mesher sees one combined shape where bodies touch or overlap.",
         "Nothing to do if they really are one solid. If they should be separate, move them apart in Inventor by more than the mesh cell."),
        ("is narrower than the mesh cell .*: the mesher closes it",
         "A gap smaller than one cell cannot carry flow in the mesh; the bodies act as one block there.",
         "Fine if no flow should pass there. If it should, choose Fine in 4 Mesh, or widen the gap in a simulation copy of the part."),
        ("^no body encloses all the others", "'My own box' must contain the solid bodies completely.",
         "Enlarge the fluid box so the solid bodies are fully inside, or let Calsavel build the fluid (Geometry)."),
    };

    /// <summary>(why, fix) for a problem message; (null,null) if none matches.</summary>
    public static (string Why, string Fix) For(string message)
    {
        // A null message is searched as the empty string, so Regex.IsMatch gets no null input. No
        // pattern in the table matches empty text, so a null message ends up with no hit. Matching
        // uses default options, so it is case sensitive. Rows handle capitalisation through the
        // pattern itself: "^At least one (O|o)utlet" accepts both "At least one Outlet" and "At
        // least one outlet". "^Exactly one inlet (face )?is needed" accepts the text with or
        // without "face ". When nothing matches, FirstOrDefault on this value-tuple array returns
        // the default tuple, whose three strings are all null.
        var hit = Table.FirstOrDefault(t => Regex.IsMatch(message ?? "", t.Pattern));
        // Every row has a pattern, so a null Pattern can only come from the default tuple, which
        // marks "no match". In that case the caller gets (null, null) rather than an exception.
        // For example, "The part has 3 separate pieces" matches the unanchored "has \\d+ separate
        // pieces" row and returns that row's Why and Fix.
        return hit.Pattern != null ? (hit.Why, hit.Fix) : (null, null);
    }

    /// <summary>Message plus "Why:"/"Fix:" lines when the table knows them.</summary>
    public static string Explain(string message, string indent = "   ")
    {
        // The message is looked up once, and both added lines come from this single result.
        var a = For(message);
        // Each added line starts with a newline and the indent, so the explanation sits under the
        // message. With the default three-space indent, Explain("not set") gives "not set", then "
        // Why: The solver needs to know steady vs transient…", then "   Fix: Open 5 Run…". When no
        // row matches, both parts are empty and the message comes back unchanged. Every row
        // carries both texts, so a match always adds both lines. A null message joins with the
        // empty strings as "", so Explain(null) returns an empty string.
        return message
               + (a.Why != null ? "\n" + indent + "Why: " + a.Why : "")
               + (a.Fix != null ? "\n" + indent + "Fix: " + a.Fix : "");
    }
}
