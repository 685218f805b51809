/*
 * Builds the decision records for a bank reconciliation screen and suggests which book entry
 * matches a bank line. SuggestMatch turns the bank line and each book candidate into a normalized
 * key with MatchKeyFor, then filters the candidates on amount, day, bank account and party or
 * reference text. The other public methods turn a user action (suggest, post, match, transfer
 * pair, unmatch, split) into BankReconciliationDecision values whose state strings the static
 * IsActiveMatch, IsReconciled and IsSplit checks read back. Every decision stamps its time through
 * ModifiedAt, and amounts shown in decisions go through MoneyDisplay. The class holds no state, so
 * calls can come in any order.
 */
namespace Jalsavo.Application.Banking;

public sealed class BankReconciliationWorkflowService
{
    /// <summary>
    /// Returns the first candidate, in list order, that passes all four filters, or null when none
    /// does or the list is empty. The bank line's key is built once, while each candidate's key is
    /// built as it is enumerated.
    /// </summary>
    public BankReconciliationSuggestedMatch? SuggestMatch(BankReconciliationMatchCandidate bankLine, IReadOnlyList<BankReconciliationMatchCandidate> bookCandidates)
    {
        var bankKey = MatchKeyFor(bankLine);

        return bookCandidates
            .Select(candidate => (Candidate: candidate, Key: MatchKeyFor(candidate)))
            .Where(candidate => candidate.Key.Amount == bankKey.Amount)
            .Where(candidate => candidate.Key.Date == bankKey.Date)
            .Where(candidate => BankAccountCompatible(bankKey.BankAccountKey, candidate.Key.BankAccountKey))
            .Where(candidate => PartyOrReferenceMatches(bankKey, candidate.Key))
            .Select(candidate => new BankReconciliationSuggestedMatch(
                bankLine,
                candidate.Candidate,
                "Suggested",
                $"{bankLine.DisplayReference} has a system-suggested match to {candidate.Candidate.DisplayReference}; confirm Match to reconcile."))
            .FirstOrDefault();
    }

    /// <summary>
    /// Turns a suggestion into a "Suggested" decision, not a reconciled one. The payment fields
    /// come from the book candidate and the amount from the bank line, shown in en-AU currency. The
    /// suggestion's review text becomes the ReviewStatus.
    /// </summary>
    public BankReconciliationDecision SuggestImportedBankTransactionMatch(BankReconciliationSuggestedMatch suggestion, string actorDisplayName, DateTime savedAtUtc)
    {
        return new BankReconciliationDecision(
            suggestion.BookCandidate.Reference,
            suggestion.BankLine.Reference,
            suggestion.BookCandidate.DisplayReference,
            MoneyDisplay(suggestion.BankLine.Amount),
            suggestion.BankLine.BankAccount,
            "Suggested",
            "System-suggested Jalsavo payment match",
            $"Suggested by Jalsavo using amount, date, bank account, and party/reference keys; confirmation by {actorDisplayName} is still required.",
            ModifiedAt(savedAtUtc),
            suggestion.ReviewStatus);
    }

    /// <summary>
    /// The new ledger entry id, written as 32 hex digits with no dashes ("N" format), fills the
    /// payment id field and the display text. The decision is "Reconciled" at once, because the
    /// posted entry is itself the book side of the match.
    /// </summary>
    public BankReconciliationDecision CreateAndPostBankLine(Guid ledgerEntryId, string bankReference, string bankDisplayReference, string amountDisplay, string bankAccount, string actorDisplayName, DateTime savedAtUtc)
    {
        return new BankReconciliationDecision(
            ledgerEntryId.ToString("N"),
            bankReference,
            $"Posted ledger {ledgerEntryId:N}",
            amountDisplay,
            bankAccount,
            "Reconciled",
            "Created and posted Jalsavo bank-line transaction",
            $"Created and posted by {actorDisplayName}; imported bank evidence remains immutable and the posted ledger entry is the book-side reconciliation truth.",
            ModifiedAt(savedAtUtc),
            $"{bankDisplayReference} created, posted, and reconciled to Jalsavo ledger entry {ledgerEntryId:N}.");
    }


    /// <summary>
    /// Amount is taken as an absolute value so that a bank debit of -120.00 and a book entry of
    /// 120.00 share the key amount 120.00. Date.Date drops the time of day, so any two times on the
    /// same calendar day compare equal.
    /// </summary>
    public static BankReconciliationMatchKey MatchKeyFor(BankReconciliationMatchCandidate candidate)
    {
        return new BankReconciliationMatchKey(
            Math.Abs(candidate.Amount),
            candidate.Date.Date,
            NormalizeKey(candidate.Party),
            NormalizeKey(candidate.ReferenceText),
            NormalizeKey(candidate.Direction),
            NormalizeKey(candidate.BankAccount));
    }

    /// <summary>
    /// Builds a "Reconciled" decision that links a payment, given as its "N" formatted id, to the
    /// reference the user selected. The caller supplies the amount and bank account already
    /// formatted as text.
    /// </summary>
    public BankReconciliationDecision MatchLocalPayment(Guid paymentId, string selectedReference, string selectedDisplayReference, string amountDisplay, string bankAccount, string actorDisplayName, DateTime savedAtUtc)
    {
        return new BankReconciliationDecision(
            paymentId.ToString("N"),
            selectedReference,
            selectedDisplayReference,
            amountDisplay,
            bankAccount,
            "Reconciled",
            "Reconciled to Jalsavo payment allocation",
            $"Matched/reconciled by {actorDisplayName}; bank statement import matching remains a later Phase 7 slice.",
            ModifiedAt(savedAtUtc),
            $"{selectedDisplayReference} reconciled locally to its Jalsavo payment allocation. Imported bank evidence remains unchanged.");
    }

    /// <summary>
    /// Works like MatchLocalPayment, except that the payment candidate's display reference fills
    /// the payment reference field, while the bank line's display reference appears only in the
    /// review status.
    /// </summary>
    public BankReconciliationDecision MatchImportedBankTransaction(Guid paymentId, string selectedReference, string selectedDisplayReference, string paymentCandidateDisplayReference, string amountDisplay, string bankAccount, string actorDisplayName, DateTime savedAtUtc)
    {
        return new BankReconciliationDecision(
            paymentId.ToString("N"),
            selectedReference,
            paymentCandidateDisplayReference,
            amountDisplay,
            bankAccount,
            "Reconciled",
            "Imported bank transaction reconciled to Jalsavo payment allocation",
            $"Matched/reconciled by {actorDisplayName}; source bank evidence remains immutable and the Jalsavo payment remains the book-side settlement event.",
            ModifiedAt(savedAtUtc),
            $"{selectedDisplayReference} reconciled locally to {paymentCandidateDisplayReference}. Imported bank evidence remains unchanged.");
    }

    /// <summary>
    /// Both sides of the pair share one note and one timestamp, so the two decisions always carry
    /// the same ModifiedAt text.
    /// </summary>
    public BankReconciliationTransferDecision MatchTransferPair(string selectedReference, string selectedDisplayReference, string selectedAmountDisplay, string selectedBankAccount, string transferCandidateReference, string transferCandidateDisplayReference, string transferCandidateBankAccount, string actorDisplayName, DateTime savedAtUtc)
    {
        var modifiedAt = ModifiedAt(savedAtUtc);
        var note = $"Transfer matched/reconciled by {actorDisplayName}; imported bank rows remain immutable.";
        var selectedDecision = new BankReconciliationDecision(
            transferCandidateReference,
            selectedReference,
            transferCandidateDisplayReference,
            selectedAmountDisplay,
            selectedBankAccount,
            "Reconciled",
            "Reconciled local bank transfer pair",
            note,
            modifiedAt,
            $"{selectedDisplayReference} reconciled locally to transfer pair {transferCandidateDisplayReference}.");
        // The mirror decision swaps the payment and candidate references and takes the other
        // account, so each row of the pair points at its partner. It keeps the selected row's
        // amount display and review status.
        var candidateDecision = selectedDecision with
        {
            PaymentId = selectedReference,
            CandidateReference = transferCandidateReference,
            PaymentReference = selectedDisplayReference,
            BankAccount = transferCandidateBankAccount
        };

        return new BankReconciliationTransferDecision(selectedDecision, candidateDecision, selectedDecision.ReviewStatus);
    }

    /// <summary>
    /// Copies the existing decision and replaces only its state, type, note, time and status. The
    /// payment and candidate references survive, so the pairing stays on record. "Unmatched" fails
    /// IsActiveMatch and IsReconciled.
    /// </summary>
    public BankReconciliationDecision Unmatch(BankReconciliationDecision existing, string selectedDisplayReference, string actorDisplayName, DateTime savedAtUtc)
    {
        return existing with
        {
            MatchState = "Unmatched",
            MatchType = "Unmatched local reconciliation decision",
            Note = $"Unmatched by {actorDisplayName}; source evidence and Jalsavo payment allocation remain unchanged.",
            ModifiedAt = ModifiedAt(savedAtUtc),
            ReviewStatus = $"{selectedDisplayReference} unmatched locally. History was preserved as a reconciliation decision overlay."
        };
    }

    /// <summary>
    /// The amount is halved to cents, rounding half away from zero, and the second part takes the
    /// remainder so the two parts always add back to the total. For example, 100.01 gives 50.005,
    /// which rounds to 50.01, leaving 50.00 for the second part.
    /// </summary>
    public BankReconciliationDecision SplitImportedBankTransaction(string selectedReference, string selectedDisplayReference, string selectedAmountDisplay, decimal absoluteAmount, string bankAccount, string actorDisplayName, DateTime savedAtUtc)
    {
        var firstAmount = Math.Round(absoluteAmount / 2m, 2, MidpointRounding.AwayFromZero);
        var secondAmount = absoluteAmount - firstAmount;
        var firstAmountDisplay = MoneyDisplay(firstAmount);
        var secondAmountDisplay = MoneyDisplay(secondAmount);

        return new BankReconciliationDecision(
            "Split",
            selectedReference,
            $"Split {firstAmountDisplay} / {secondAmountDisplay}",
            selectedAmountDisplay,
            bankAccount,
            "Split",
            "Split local bank transaction decision",
            $"Split by {actorDisplayName} into {firstAmountDisplay} and {secondAmountDisplay} review allocations; no source evidence or ledger rows were edited.",
            ModifiedAt(savedAtUtc),
            $"{selectedDisplayReference} split locally into {firstAmountDisplay} and {secondAmountDisplay} review allocations.");
    }

    /// <summary>
    /// Completion is blocked while any reference is still incomplete. The message gives the count
    /// and only the first blocker. An empty list completes, even when totalRows is zero.
    /// </summary>
    public BankReconciliationCompletionResult CompleteReview(int totalRows, IReadOnlyList<string> incompleteReferences, string workspaceTitle)
    {
        if (incompleteReferences.Count > 0)
        {
            return new BankReconciliationCompletionResult(
                false,
                incompleteReferences[0],
                $"Complete reconciliation blocked: {incompleteReferences.Count:N0} row(s) still need source reconciliation or a reviewed local classification overlay. Next blocker: {incompleteReferences[0]}.",
                string.Empty);
        }

        return new BankReconciliationCompletionResult(
            true,
            string.Empty,
            $"Local reconciliation review completed for {workspaceTitle}: {totalRows:N0} row(s) reviewed. No posted ledger reconciliation was created.",
            $"{totalRows:N0} row(s) reviewed locally. Statement close and lock remain planned.");
    }

    /// <summary>
    /// The "Unmatched" exclusion is needed because "Unmatched" contains "Matched". Without it, an
    /// unmatched decision would count as active. States such as "Reconciled" and "Matched" pass,
    /// and blank or null states fail.
    /// </summary>
    public static bool IsActiveMatch(string matchState)
    {
        return !string.IsNullOrWhiteSpace(matchState)
            && (matchState.Contains("Matched", StringComparison.OrdinalIgnoreCase) || matchState.Contains("Reconciled", StringComparison.OrdinalIgnoreCase))
            && !matchState.Contains("Unmatched", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// "Unreconciled" contains "Reconciled", so it is excluded explicitly. The check ignores case.
    /// </summary>
    public static bool IsReconciled(string matchState)
    {
        return !string.IsNullOrWhiteSpace(matchState)
            && matchState.Contains("Reconciled", StringComparison.OrdinalIgnoreCase)
            && !matchState.Contains("Unreconciled", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any state that contains "Split", in any case, counts as split. A blank or null state does
    /// not.
    /// </summary>
    public static bool IsSplit(string matchState)
    {
        return !string.IsNullOrWhiteSpace(matchState)
            && matchState.Contains("Split", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// ToLocalTime uses the time zone of the machine running the code. The result is day-first in
    /// 24-hour form, for example "05/03/2024 14:07", and the invariant culture keeps the separators
    /// fixed.
    /// </summary>
    private static string ModifiedAt(DateTime savedAtUtc)
    {
        return savedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Formats with the en-AU currency pattern, so 1234.5 becomes "$1,234.50" no matter what the
    /// current culture is.
    /// </summary>
    private static string MoneyDisplay(decimal amount)
    {
        return amount.ToString("C", System.Globalization.CultureInfo.GetCultureInfo("en-AU"));
    }

    /// <summary>
    /// Null becomes an empty key. Every character that is not a letter or digit is dropped and the
    /// rest is uppercased, so "inv-1001 " and "INV 1001" both give "INV1001".
    /// </summary>
    private static string NormalizeKey(string value)
    {
        return new string((value ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
    }

    /// <summary>
    /// A blank account on either side counts as compatible. Otherwise one key must contain the
    /// other, so a full account key such as "062000123456" matches the trailing digits "3456".
    /// </summary>
    private static bool BankAccountCompatible(string sourceBankAccount, string candidateBankAccount)
    {
        return string.IsNullOrWhiteSpace(sourceBankAccount)
            || string.IsNullOrWhiteSpace(candidateBankAccount)
            || sourceBankAccount.Contains(candidateBankAccount, StringComparison.OrdinalIgnoreCase)
            || candidateBankAccount.Contains(sourceBankAccount, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks party first and falls back to reference. Each comparison needs both keys non-blank
    /// and accepts containment in either direction. With two blank parties and two blank
    /// references, the result is false.
    /// </summary>
    private static bool PartyOrReferenceMatches(BankReconciliationMatchKey source, BankReconciliationMatchKey candidate)
    {
        if (!string.IsNullOrWhiteSpace(source.PartyKey)
            && !string.IsNullOrWhiteSpace(candidate.PartyKey)
            && (source.PartyKey.Contains(candidate.PartyKey, StringComparison.OrdinalIgnoreCase) || candidate.PartyKey.Contains(source.PartyKey, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        return !string.IsNullOrWhiteSpace(source.ReferenceKey)
            && !string.IsNullOrWhiteSpace(candidate.ReferenceKey)
            && (source.ReferenceKey.Contains(candidate.ReferenceKey, StringComparison.OrdinalIgnoreCase) || candidate.ReferenceKey.Contains(source.ReferenceKey, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>
/// Input to matching. Amount keeps its sign, which MatchKeyFor discards. Reference is the stored
/// identifier, and DisplayReference is the text used in messages.
/// </summary>
public sealed record BankReconciliationMatchCandidate(
    string Reference,
    string DisplayReference,
    decimal Amount,
    DateTime Date,
    string Party,
    string ReferenceText,
    string Direction,
    string BankAccount);

/// <summary>
/// A normalized candidate: the amount has no sign, the date is truncated to midnight, and the text
/// keys are alphanumeric and uppercase.
/// </summary>
public sealed record BankReconciliationMatchKey(
    decimal Amount,
    DateTime Date,
    string PartyKey,
    string ReferenceKey,
    string DirectionKey,
    string BankAccountKey);
