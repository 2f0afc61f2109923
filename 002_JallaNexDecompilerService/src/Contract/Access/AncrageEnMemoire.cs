/*
 * Keeps an in-memory record, guarded by one lock, of which device each licence id is anchored to
 * and since when. AncrerOuLireAsync returns the existing anchor or creates one, and
 * TransfererAsync moves it to another device after a waiting delay. Both complete synchronously
 * and share one dictionary keyed by ordinal licence id.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JallaNex.Decompiler.Service.Contract.Access;

public readonly struct Ancrage
{
    public string Device { get; }
    public DateTimeOffset Since { get; }
    /// <summary>
    /// A null device is stored as an empty string, so Absent is true for it.
    /// </summary>
    public Ancrage(string device, DateTimeOffset since) { Device = device ?? ""; Since = since; }
    public bool Absent => Device.Length == 0;
}

public readonly struct ResultatTransfert
{
    public bool Transfere { get; }
    public DateTimeOffset Disponible { get; }
    public ResultatTransfert(bool transfere, DateTimeOffset disponible) { Transfere = transfere; Disponible = disponible; }
}

public sealed class AncrageEnMemoire : IAncrageDePostes
{
    private readonly object _verrou = new();
    /// <summary>
    /// LeftAt stays MinValue until the first move between different devices, then records when the
    /// last move happened.
    /// </summary>
    private readonly Dictionary<string, (string Device, DateTimeOffset Anchored, DateTimeOffset LeftAt)> _ancres = new(StringComparer.Ordinal);

    public Task<Ancrage> AncrerOuLireAsync(string licenceId, string device, DateTimeOffset now, CancellationToken ct = default)
    {
        lock (_verrou)
        {
            // An existing anchor is returned even when the device passed in differs from it.
            if (_ancres.TryGetValue(licenceId, out var c))
            {
                return Task.FromResult(new Ancrage(c.Device, c.Anchored));
            }
            if (string.IsNullOrEmpty(device))
            {
                return Task.FromResult(default(Ancrage));
            }
            _ancres[licenceId] = (device, now, DateTimeOffset.MinValue);
            return Task.FromResult(new Ancrage(device, now));
        }
    }

    public Task<ResultatTransfert> TransfererAsync(string licenceId, string device, DateTimeOffset now, TimeSpan delai, CancellationToken ct = default)
    {
        lock (_verrou)
        {
            if (string.IsNullOrEmpty(device))
            {
                return Task.FromResult(new ResultatTransfert(false, now));
            }
            if (!_ancres.TryGetValue(licenceId, out var c))
            {
                _ancres[licenceId] = (device, now, DateTimeOffset.MinValue);
                return Task.FromResult(new ResultatTransfert(true, now));
            }
            // The same device succeeds without changing the stored anchor or its times.
            if (c.Device == device)
            {
                return Task.FromResult(new ResultatTransfert(true, now));
            }
            // The first move is allowed at once, and later moves must wait. Example: with a 24h
            // delay, a move at T sets LeftAt to T, so a move at T+1h is refused with Disponible
            // set to T+24h.
            DateTimeOffset disponible = c.LeftAt == DateTimeOffset.MinValue ? now : c.LeftAt + delai;
            if (now < disponible)
            {
                return Task.FromResult(new ResultatTransfert(false, disponible));
            }
            _ancres[licenceId] = (device, now, now);
            return Task.FromResult(new ResultatTransfert(true, now));
        }
    }
}
