namespace Obritec.Core.Nav;

/// <summary>Builds an airport's approach list from a facility reply.
///
/// Two record types, and this is the whole of what they hold for this job. Type 5 is one approach
/// and its final fix. Type 6 is one transition and the fix it ends on. A type-5 is paired with its
/// type-6 children through the parent field.</summary>
public sealed class ApproachCatalog
{
    private const uint ApproachRecord = 5;
    private const uint TransitionRecord = 6;

    private const int TypeAt = 0, SuffixAt = 4, RunwayAt = 8, DesignatorAt = 12, FinalFixAt = 16;
    private const int TransitionNameAt = 0;

    public string Airport { get; }
    public IReadOnlyList<Approach> Approaches { get; }

    private ApproachCatalog(string airport, IReadOnlyList<Approach> approaches)
    {
        Airport = airport;
        Approaches = approaches;
    }

    public static ApproachCatalog Decode(string airport, IEnumerable<FacilityRecord> reply)
    {
        var records = reply.ToList();

        // Keyed by a transition's parent field, which is matched against an approach record's
        // unique field below.
        var transitions = new Dictionary<uint, List<string>>();   // type-5 unique, in reply order
        foreach (var t in records.Where(r => r.Type == TransitionRecord))
        {
            var fix = FacilityFields.Ident(t.Payload, TransitionNameAt);
            // A transition with no readable fix name is skipped instead of adding a null entry.
            if (fix is null) continue;
            if (!transitions.TryGetValue(t.Parent, out var initial)) transitions[t.Parent] = initial = [];
            // Each fix is kept once per approach, in the order it first appears in the reply.
            if (!initial.Contains(fix)) initial.Add(fix);
        }

        var approaches = new List<Approach>();
        foreach (var a in records.Where(r => r.Type == ApproachRecord))
        {
            // An approach missing any of these four numeric fields is left out of the catalog
            // entirely.
            if (FacilityFields.Number(a.Payload, TypeAt) is not { } type) continue;
            if (FacilityFields.Number(a.Payload, SuffixAt) is not { } suffix) continue;
            if (FacilityFields.Number(a.Payload, RunwayAt) is not { } number) continue;
            if (FacilityFields.Number(a.Payload, DesignatorAt) is not { } designator) continue;

            approaches.Add(new Approach(
                type,
                (char)(suffix & 0xFF),
                number,
                designator,
                FacilityFields.Ident(a.Payload, FinalFixAt),
                transitions.GetValueOrDefault(a.Unique) ?? []));
        }
        return new ApproachCatalog(airport, approaches);
    }
}
