namespace WeldaTor;

/// <summary>Constatation d'une vérification.</summary>
internal sealed record Finding(FindingKind Kind, long? Rank, string Cause);

/// <summary>Déclaration d'une vérification pour une plage de rangs donnée.</summary>
internal sealed record RangeVerdict(long From, long To, string Status, string Detail);
