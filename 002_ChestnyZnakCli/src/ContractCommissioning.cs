/*
 * Turns a participant INN, a counterparty INN and the counterparty's role into a producer and
 * owner pair. Both INNs are normalized and must differ. With role OWNER the participant is the
 * producer, and with PRODUCER the counterparty is.
 */
using System;
using System.Security.Cryptography;

namespace ChestnyZnakCli;

/// <summary>
/// Определяет, кто получает полную карточку СУ по подтвержденному коммерческому предложению.
/// В предложении смежная сторона имеет роль PRODUCER, а собственник СУ - OWNER.
/// </summary>
public static class ContractCommissioning
{
    public const string OwnerRole = "OWNER";
    public const string ProducerRole = "PRODUCER";

    /// <summary>
    /// Checks run in order: participant INN, counterparty INN, equality, then role, so bad INNs are
    /// reported before an unknown role. Role matching is exact and case-sensitive. Equality is
    /// tested on the normalized values, so differently formatted copies of one INN are rejected.
    /// </summary>
    public static ContractParties Resolve(string? participantInn, string? counterpartyInn, string? role)
    {
        if (!InputValidation.TryNormalizeInn(participantInn, out var participant))
        {
            throw new InvalidOperationException(j.daltedor.rzz());
        }

        if (!InputValidation.TryNormalizeInn(counterpartyInn, out var counterparty))
        {
            throw new InvalidOperationException(role == OwnerRole ? j.daltedor.sac() : j.daltedor.sab());
        }

        if (participant == counterparty)
        {
            throw new InvalidOperationException(j.daltedor.sad());
        }

        return role switch
        {
            OwnerRole => new ContractParties(ProducerInn: participant, OwnerInn: counterparty),
            ProducerRole => new ContractParties(ProducerInn: counterparty, OwnerInn: participant),
            _ => throw new InvalidOperationException(j.daltedor.saf()),
        };
    }
}

public sealed record ContractParties(string ProducerInn, string OwnerInn);
