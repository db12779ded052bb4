/*
 * Adapts a generated gRPC time-engine client to the ITimeSession result API for one logical
 * database. Each public operation runs in the same order. It refuses the call if the session has
 * been disposed, then rejects clearly invalid arguments locally without a network call. It then
 * builds the wire request inside a lambda run by Invoke or InvokeGeneric, so an RpcException
 * becomes an error Result instead of escaping. Each call attaches metadata built from the database
 * name and bearer token fixed at construction, and wire responses are mapped back into domain
 * types before their status becomes the returned Result.
 */
using System.Collections.Generic;
using System.Linq;
using Google.Protobuf;
using Grpc.Core;
using Lorrovex.Nexus.Wire.V1;
using Velreza.Time;
using Velreza.Results;

namespace Velreza.Nexus.Client.Time
{
    /// <summary>
    /// Remote time engine session backed by Nexus.
    /// </summary>
    public sealed class NexusTimeSession : ITimeSession
    {
        /// <summary>
        /// The store that creates the session sets the client, database name and token once; the
        /// name and token are resent as call metadata on every request.
        /// </summary>
        private readonly NexusTimeEngineService.NexusTimeEngineServiceClient _client;
        private readonly string _databaseName;
        private readonly string _bearerToken;
        /// <summary>
        /// Only Dispose sets this and nothing clears it; once true, every operation returns the
        /// Disposed error before touching the network.
        /// </summary>
        private bool _disposed;

        internal NexusTimeSession(
            NexusTimeEngineService.NexusTimeEngineServiceClient client,
            string databaseName,
            string bearerToken)
        {
            _client = client;
            _databaseName = databaseName;
            _bearerToken = bearerToken;
        }

        public Result<TimeDoctorReport> Doctor()
        {
            var guard = EnsureNotDisposed();
            if (guard.IsError(out var err))
                return Result.Error<TimeDoctorReport>(err);
            return InvokeGeneric(() =>
            {
                var r = _client.Doctor(new TimeDoctorRequest(), Metadata());
                var source = $"nexus://{_databaseName}";
                var report = new TimeDoctorReport(
                    source,
                    source,
                    r.ActiveSeriesCount,
                    r.TotalSampleCount,
                    r.ActiveEventTableCount,
                    r.TotalEventCount,
                    r.PrimaryLengthBytes,
                    r.WalLengthBytes,
                    0UL,
                    (ushort)r.PrimaryFormatVersion,
                    (ushort)r.WalFormatVersion);
                return NexusWireStatus.ToResult(r.Status, report);
            });
        }

        public Result<ulong> RegisterSeries(TimeSeriesKey key)
        {
            var guard = EnsureNotDisposed();
            if (guard.IsError(out var err))
                return Result.Error<ulong>(err);
            // Blank or whitespace metric names are rejected before any call; the name is trimmed
            // when sent, while label keys and values are passed through unchanged.
            if (key is null || string.IsNullOrWhiteSpace(key.MetricName))
                return Result.Error<ulong>(TimeErrors.Error("Metric name is required.", "TM_INVALID_ARGUMENT"));
            return InvokeGeneric(() =>
            {
                var req = new TimeRegisterSeriesRequest { MetricName = key.MetricName.Trim() };
                foreach (var pair in key.Labels)
                    req.Labels.Add(new TimeLabelPair { Key = pair.Key, Value = pair.Value });
                var r = _client.RegisterSeries(req, Metadata());
                return NexusWireStatus.ToResult(r.Status, r.SeriesId);
            });
        }

        public Result AppendSample(ulong seriesId, long timestampUnixNanos, double value)
        {
            var guard = EnsureNotDisposed();
            if (guard.IsError(out var err))
                return guard;
            // NaN and both infinities are rejected locally, so the server never receives a
            // non-finite sample value.
            if (!double.IsFinite(value))
                return Result.Error(TimeErrors.Error("Sample value must be finite.", "TM_INVALID_ARGUMENT"));
            return Invoke(() =>
            {
                var req = new TimeAppendSampleRequest
                {
                    SeriesId = seriesId,
                    TimestampUnixNanos = timestampUnixNanos,
                    Value = value,
                };
                var r = _client.AppendSample(req, Metadata());
                return NexusWireStatus.ToResult(r.Status);
            });
        }

        public Result AppendSampleBatch(ulong seriesId, IReadOnlyList<TimeSample> samples)
        {
            var guard = EnsureNotDisposed();
            if (guard.IsError(out var err))
                return guard;
            // A null or empty batch is an error rather than a no-op.
            if (samples is null || samples.Count == 0)
                return Result.Error(TimeErrors.Error("At least one sample is required.", "TM_INVALID_ARGUMENT"));
            // Every sample is checked before the request is built, so one bad value rejects the
            // whole batch and nothing is sent; e.g. values [1.5, NaN] return TM_INVALID_ARGUMENT
            // with no call made.
            foreach (var s in samples)
            {
                if (!double.IsFinite(s.Value))
                    return Result.Error(TimeErrors.Error("Sample value must be finite.", "TM_INVALID_ARGUMENT"));
            }
            return Invoke(() =>
            {
                var req = new TimeAppendSampleBatchRequest { SeriesId = seriesId };
                foreach (var s in samples)
                {
                    req.Samples.Add(new TimeSampleWire
                    {
                        TimestampUnixNanos = s.TimestampUnixNanos,
                        Value = s.Value,
                    });
                }
                var r = _client.AppendSampleBatch(req, Metadata());
                return NexusWireStatus.ToResult(r.Status);
            });
        }

        public Result<IReadOnlyList<TimeSample>> QueryRange(ulong seriesId, long fromInclusive, long toExclusive, int limit)
        {
            var guard = EnsureNotDisposed();
            if (guard.IsError(out var err))
                return Result.Error<IReadOnlyList<TimeSample>>(err);
            // The limit is normalized once by TimePaging.Normalize, the same rule QueryEvents,
            // LookupInverted and SearchFullText use; ListSeries and GetCardinality apply their own
            // defaults instead.
            var normalizedLimit = TimePaging.Normalize(limit);
            return InvokeGeneric(() =>
            {
                var req = new TimeQueryRangeRequest
                {
                    SeriesId = seriesId,
                    FromInclusive = fromInclusive,
                    ToExclusive = toExclusive,
                    Limit = normalizedLimit,
                };
                var r = _client.QueryRange(req, Metadata());
                // Wire samples are copied into a new list of TimeSample values, so the returned
                // list is separate from the protobuf response's repeated field.
                IReadOnlyList<TimeSample> samples = r.Samples
                    .Select(s => new TimeSample(s.TimestampUnixNanos, s.Value))
                    .ToList();
                return NexusWireStatus.ToResult(r.Status, samples);
            });
        }

        public Result<TimeSample?> Last(ulong seriesId)
        {
            var guard = EnsureNotDisposed();
            if (guard.IsError(out var err))
                return Result.Error<TimeSample?>(err);
            return InvokeGeneric(() =>
            {
                var r = _client.Last(new TimeLastRequest { SeriesId = seriesId }, Metadata());
                // When the response reports no sample the result carries null, letting callers
                // tell an empty series from a real sample; r.Sample is read only when HasSample is
                // set.
                TimeSample? sample = r.HasSample
                    ? new TimeSample(r.Sample.TimestampUnixNanos, r.Sample.Value)
                    : null;
                return NexusWireStatus.ToResult(r.Status, sample);
            });
        }

        public Result<ulong> RegisterEventTable(TimeEventTableSchema schema)
        {
            var guard = EnsureNotDisposed();
            if (guard.IsError(out var err))
                return Result.Error<ulong>(err);
            // A schema needs a non-blank name and at least one field; the table name is trimmed
            // when sent, field names and type names are not, and each index kind is converted
            // through TimeWireMapping.
            if (schema is null || string.IsNullOrWhiteSpace(schema.TableName) || schema.Fields.Count == 0)
                return Result.Error<ulong>(TimeErrors.Error("Table name and at least one field are required.", "TM_INVALID_ARGUMENT"));
            return InvokeGeneric(() =>
            {
                var req = new TimeRegisterEventTableRequest { TableName = schema.TableName.Trim() };
                foreach (var f in schema.Fields)
                {
                    req.Fields.Add(new TimeEventFieldWire
                    {
                        Name = f.Name,
                        WireTypeName = f.WireTypeName,
                        IndexKind = TimeWireMapping.ToWire(f.IndexKind),
                    });
                }
                var r = _client.RegisterEventTable(req, Metadata());
                return NexusWireStatus.ToResult(r.Status, r.TableId);
            });
        }

        public Result<ulong> AppendEvent(ulong tableId, long timestampUnixNanos, IReadOnlyList<TimeCell> cells)
        {
            var guard = EnsureNotDisposed();
            if (guard.IsError(out var err))
                return Result.Error<ulong>(err);
            // A null or empty cell list is rejected locally; otherwise the cells are converted one
            // by one in list order.
            if (cells is null || cells.Count == 0)
                return Result.Error<ulong>(TimeErrors.Error("At least one cell is required.", "TM_INVALID_ARGUMENT"));
            return InvokeGeneric(() =>
            {
                var req = new TimeAppendEventRequest
                {
                    TableId = tableId,
                    TimestampUnixNanos = timestampUnixNanos,
                };
                foreach (var c in cells)
                    req.Cells.Add(TimeWireMapping.ToWire(c));
                var r = _client.AppendEvent(req, Metadata());
                return NexusWireStatus.ToResult(r.Status, r.EventId);
            });
        }

        public Result<IReadOnlyList<TimeWideEvent>> QueryEvents(ulong tableId, long fromInclusive, long toExclusive, int limit)
        {
            var guard = EnsureNotDisposed();
            if (guard.IsError(out var err))
                return Result.Error<IReadOnlyList<TimeWideEvent>>(err);
            var normalizedLimit = TimePaging.Normalize(limit);
            return InvokeGeneric(() =>
            {
                var req = new TimeQueryEventsRequest
                {
                    TableId = tableId,
                    FromInclusive = fromInclusive,
                    ToExclusive = toExclusive,
                    Limit = normalizedLimit,
                };
                var r = _client.QueryEvents(req, Metadata());
                return NexusWireStatus.ToResult(r.Status, ToWideEvents(r.Events));
            });
        }

        public Result<IReadOnlyList<TimeWideEvent>> LookupInverted(ulong tableId, ushort fieldOrdinal, string exactValue, int limit)
        {
            var guard = EnsureNotDisposed();
            if (guard.IsError(out var err))
                return Result.Error<IReadOnlyList<TimeWideEvent>>(err);
            var normalizedLimit = TimePaging.Normalize(limit);
            return InvokeGeneric(() =>
            {
                // Protobuf string fields do not accept null, so a null exactValue is sent as an
                // empty string; the full-text query below is handled the same way.
                var req = new TimeLookupInvertedRequest
                {
                    TableId = tableId,
                    FieldOrdinal = fieldOrdinal,
                    ExactValue = exactValue ?? string.Empty,
                    Limit = normalizedLimit,
                };
                var r = _client.LookupInverted(req, Metadata());
                return NexusWireStatus.ToResult(r.Status, ToWideEvents(r.Events));
            });
        }

        public Result<IReadOnlyList<TimeSearchHit>> SearchFullText(ulong tableId, ushort fieldOrdinal, string query, int limit)
        {
            var guard = EnsureNotDisposed();
            if (guard.IsError(out var err))
                return Result.Error<IReadOnlyList<TimeSearchHit>>(err);
            var normalizedLimit = TimePaging.Normalize(limit);
            return InvokeGeneric(() =>
            {
                var req = new TimeSearchFullTextRequest
                {
                    TableId = tableId,
                    FieldOrdinal = fieldOrdinal,
                    Query = query ?? string.Empty,
                    Limit = normalizedLimit,
                };
                var r = _client.SearchFullText(req, Metadata());
                IReadOnlyList<TimeSearchHit> hits = r.Hits
                    .Select(h => new TimeSearchHit(h.EventId, h.TimestampUnixNanos, h.Score))
                    .ToList();
                return NexusWireStatus.ToResult(r.Status, hits);
            });
        }

        public Result<IReadOnlyList<TimeSeriesCatalogEntry>> ListSeries(int limit = 1000)
        {
            var guard = EnsureNotDisposed();
            if (guard.IsError(out var err))
                return Result.Error<IReadOnlyList<TimeSeriesCatalogEntry>>(err);
            // Unlike the other paged queries, any limit below 1 becomes 1000 and larger values
            // pass as given, e.g. 0 or -5 become 1000 and 50 stays 50.
            var normalizedLimit = limit < 1 ? 1000 : limit;
            return InvokeGeneric(() =>
            {
                var req = new TimeListSeriesRequest { Limit = normalizedLimit };
                var r = _client.ListSeries(req, Metadata());
                var list = new TimeSeriesCatalogEntry[r.Series.Count];
                for (var i = 0; i < r.Series.Count; i++)
                {
                    var w = r.Series[i];
                    // Labels go into a dictionary with ordinal, case-sensitive keys; if the
                    // response repeats a key, the later value overwrites the earlier one.
                    var labels = new Dictionary<string, string>(System.StringComparer.Ordinal);
                    foreach (var l in w.Labels)
                        labels[l.Key] = l.Value;
                    list[i] = new TimeSeriesCatalogEntry(w.SeriesId, w.MetricName, labels, w.SampleCount);
                }
                return NexusWireStatus.ToResult(r.Status, (IReadOnlyList<TimeSeriesCatalogEntry>)list);
            });
        }

        public Result<TimeCardinalitySnapshot> GetCardinality(int topN = 20)
        {
            var guard = EnsureNotDisposed();
            if (guard.IsError(out var err))
                return Result.Error<TimeCardinalitySnapshot>(err);
            // Same rule as ListSeries with a default of 20: topN 0 becomes 20, topN 5 stays 5.
            var normalizedTopN = topN < 1 ? 20 : topN;
            return InvokeGeneric(() =>
            {
                var r = _client.GetCardinality(new TimeGetCardinalityRequest { TopN = normalizedTopN }, Metadata());
                var top = r.TopMetricsBySeriesCount
                    .Select(m => new TimeMetricCardinality(m.MetricName, m.SeriesCount))
                    .ToArray();
                var snapshot = new TimeCardinalitySnapshot(r.ActiveSeriesCount, r.TotalSampleCount, top);
                return NexusWireStatus.ToResult(r.Status, snapshot);
            });
        }

        public Result<long> ApplyRetention(long retainAfterExclusiveUnixNanos)
        {
            var guard = EnsureNotDisposed();
            if (guard.IsError(out var err))
                return Result.Error<long>(err);
            // Zero and negative cutoffs are rejected before any call; on success the returned
            // count is the server's RemovedCount.
            if (retainAfterExclusiveUnixNanos <= 0)
                return Result.Error<long>(TimeErrors.Error("retainAfterExclusiveUnixNanos must be positive.", "TM_INVALID_ARGUMENT"));
            return InvokeGeneric(() =>
            {
                var r = _client.ApplyRetention(new TimeApplyRetentionRequest
                {
                    RetainAfterExclusiveUnixNanos = retainAfterExclusiveUnixNanos,
                }, Metadata());
                return NexusWireStatus.ToResult(r.Status, r.RemovedCount);
            });
        }

        /// <summary>
        /// Only marks the session as disposed and does not release the gRPC client; calling it
        /// again changes nothing.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
        }

        /// <summary>
        /// Shared by QueryEvents and LookupInverted: converts each wire event and its cells through
        /// TimeWireMapping.FromWire into fully built lists, keeping the server's order.
        /// </summary>
        private static IReadOnlyList<TimeWideEvent> ToWideEvents(IEnumerable<TimeWideEventWire> events)
        {
            return events.Select(e => new TimeWideEvent(e.EventId, e.TimestampUnixNanos,
                e.Cells.Select(TimeWireMapping.FromWire).ToList())).ToList();
        }

        /// <summary>
        /// Built anew for every call from the fixed database name and token.
        /// </summary>
        private Metadata Metadata() => NexusCallMetadata.Build(_databaseName, _bearerToken);

        /// <summary>
        /// Checked first by every public operation, so a disposed session fails with
        /// NexusErrors.Disposed without a network call.
        /// </summary>
        private Result EnsureNotDisposed() =>
            _disposed ? Result.Error(NexusErrors.Error("Time session is disposed.", NexusErrors.Disposed)) : Result.Success();

        /// <summary>
        /// Only RpcException is translated through NexusWireStatus.FromException; any other
        /// exception thrown inside the lambda, for example while mapping a request, reaches the
        /// caller.
        /// </summary>
        private static Result Invoke(System.Func<Result> call)
        {
            try
            {
                return call();
            }
            catch (RpcException ex)
            {
                return Result.Error(NexusWireStatus.FromException(ex));
            }
        }

        /// <summary>
        /// Generic form of Invoke for calls that return a value; on an RpcException no value is
        /// produced and the error is returned as Result&lt;T&gt;.
        /// </summary>
        private static Result<T> InvokeGeneric<T>(System.Func<Result<T>> call)
        {
            try
            {
                return call();
            }
            catch (RpcException ex)
            {
                return Result.Error<T>(NexusWireStatus.FromException(ex));
            }
        }
    }
}
