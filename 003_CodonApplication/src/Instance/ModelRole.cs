namespace Codon.Application.Instance;

/// <summary>
/// The work archetypes model routing keys by — the instance-level default model and per-project
/// override slots. A project override keeps one role-based slot per core role (weakening-only, see
/// <c>ProjectSettings</c>). <see cref="Specialist"/> is the one per-catalogue-model override
/// (Project settings → Agents), ranks strictly between the triage default and the per-phase model:
/// lifecycle and QA Copilot jobs run the single project specialist (which can consult the others
/// explicitly), while review, fix, and Triage keep their own settings — the specialist there is the
/// project's best, not a reviewer-independence policy by itself.
/// </summary>
public enum ModelRole
{
    /// <summary>The project chat assistant.</summary>
    Assistant,

    /// <summary>Code-writing work: implementation, recovery, the CLI coding agent and planning
    /// leases (the CLI harness plans in the same lease as its code), fleeting agents — worth the
    /// strongest code model (Opus-class).</summary>
    Coder,

    /// <summary>Pre-PR review by the Copilot driver (the CLI harness reviews in its own lease) —
    /// kept a different model from the coder: on sonnet, 43% of the fix loop's rounds produced
    /// review-nit "fixes" that only caused fresh changes for the next round to find.</summary>
    Reviewer,

    /// <summary>QA verification pass — a separate headless agent, its own model slot so it can
    /// run a cheaper model or a different one than coding/review.</summary>
    Qa,

    /// <summary>Fleeting agents (remote-triage, merge/PR gate) — cheap, short, mechanical.</summary>
    Triage,

    /// <summary>The in-app docs job — a read-only Copilot run revising the project's docs pages.</summary>
    Docs,

    /// <summary>The gate-closing model — the largest (Gemini 3.1 Pro Preview) on deliberate holds.
    /// Not a qa-kind resolver input: QA jobs run under the Qa slot.
    /// It adjudicates only an unreadable QA report (the parser's relaxed pass and the reader
    /// turn's structured reply both miss) and a QA-initiated reopen — every other close is
    /// pre-decided, and a judgment failure still closes as flagged, never silently as passed.</summary>
    Specialist,
}
