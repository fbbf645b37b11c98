/*
 * Builds a scene file from one selected cue list and uploads it to a numbered slot on the board.
 * It first checks the board status, firmware version, blackout state and patch. It then gives each
 * distinct memory and duration pair of the cue list one recording id. Next it has the page's
 * JavaScript render each recording in batches and stores identical encoded frames once, in a
 * temporary catalog file. Finally it assembles a magic tag, a JSON header, per-recording frame-id
 * tables and the catalog, uploads the result and reads back the scene list to confirm the slot.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace parcheo;

public sealed partial class ControlPanel : ContentPage
{
	// Escenas: guarda la Cue List actual en E{ranura}.
	private async Task SaveDeviceScene(DrarizaDevice device, int slot, string? selectedCueId, int outputOffset, string? exportOrigin)
	{
		// A non-null transferPage means another transfer is running, so this check comes before
		// any call to the device.
		if (transferPage is not null)
			throw new InvalidOperationException("Ya hay un guardado en curso.");

		using var statusDocument = await DeviceLink.Status(device);
		var boardStatus = statusDocument.RootElement;
		if (!boardStatus.GetProperty("storageReady").GetBoolean())
			throw new InvalidOperationException(boardStatus.TryGetProperty("storageError", out var storageError)
				? storageError.GetString()
				: "Actualiza la tarjeta al firmware v12: prepara automáticamente la memoria nueva sin borrar escenas existentes.");
		if (!boardStatus.GetProperty("outputReady").GetBoolean())
			throw new InvalidOperationException("La tarjeta no pudo iniciar las salidas LED.");
		// firmwareVersion is read once here, and every later feature gate reuses it, including the
		// cleanup in the finally block.
		if (!boardStatus.TryGetProperty("firmwareVersion", out var firmwareVersion) || firmwareVersion.GetInt32() < 10)
			throw new InvalidOperationException("Carga el firmware v10 para guardar escenas independientes.");
		// availableBytes is the storage budget that limits frame counts and all of the later size
		// checks.
		long availableBytes = boardStatus.GetProperty("availableBytes").GetInt64();
		var patch = PatchDocument.Read(SessionStore.Read(
			Path.Combine(FileSystem.AppDataDirectory, "parcheo-v2.json"), "{}"));

		using var stateDocument = await DeviceStateJson("window.exportState()");
		var stateElement = stateDocument.RootElement;
		if (stateElement.GetProperty("blackout").GetBoolean()) throw new InvalidOperationException("Desactiva Blackout antes de guardar.");
		var memoryElement = stateElement.GetProperty("memories");
		var memories = memoryElement.EnumerateArray().ToArray();
		// Ids are 1-based in insertion order: two items with memory 3 and duration 4.0 share id 1,
		// while memory 3 with duration 2.0 gets id 2.
		var durationIds = new Dictionary<(int Memory, double Duration), int>();
		var preparedItems = new List<object>();
		foreach (var cue in stateElement.GetProperty("cueLists").EnumerateArray())
		{
			// Only the cue list whose id equals selectedCueId is prepared; all the others are
			// skipped.
			if (cue.GetProperty("id").GetString() != selectedCueId) continue;
			var prepared = new List<object>();
			foreach (var item in cue.GetProperty("items").EnumerateArray())
			{
				int index = item.GetProperty("memory").GetInt32();
				// Memory indexes that are out of range or do not point to an object are skipped
				// without an error.
				if (index < 0 || index >= memories.Length || memories[index].ValueKind != JsonValueKind.Object) continue;
				var zones = memories[index].GetProperty("zones");
				if (zones.GetArrayLength() == 0) continue; // Vacía.
				var duration = item.GetProperty("duration").GetDouble();
				double repetitions = item.TryGetProperty("repetitions", out var repeats) ? repeats.GetDouble() : 1;
				double total = SceneCycleTiming.TotalSeconds(duration, repetitions);
				var key = (index, duration);
				if (!durationIds.TryGetValue(key, out int durationId))
				{
					durationId = durationIds.Count + 1; durationIds.Add(key, durationId);
				}
				// The hold is the total cycle time rounded to milliseconds, for example 2.5
				// seconds becomes 2500.
				prepared.Add(new { durationId, holdMs = (ulong)Math.Round(total * 1000) });
			}
			// A cue list with no playable items is dropped, so if nothing remains the next check
			// throws.
			if (prepared.Count == 0) continue;
			preparedItems.Add(new
			{
				id = cue.GetProperty("id").GetString(),
				name = cue.GetProperty("name").GetString(),
				loop = cue.GetProperty("loop").GetBoolean(),
				items = prepared
			});
		}
		if (preparedItems.Count == 0) throw new InvalidOperationException("La Cue List seleccionada no tiene memorias con efectos. Añade un efecto a sus memorias antes de guardarla.");
		// The interface number is outputOffset / 2 + 1, so offsets 0 and 1 map to interface 1 and
		// offset 2 maps to interface 2.
		var counts = InterfaceRouting.Counts(PatchCounts(patch), outputOffset / 2 + 1);
		if (counts.Sum() == 0) throw new InvalidOperationException($"La interfaz {outputOffset / 2 + 1} no tiene LEDs en este parcheo.");
		// From here on, outputs and counts are read at indexes 0 and 1 only.
		var outputs = DeviceOutputs(patch, counts, outputOffset);
		// Before v20, the two outputs must share chip type and color order unless one of them has
		// no LEDs.
		if (firmwareVersion.GetInt32() < 20)
		{
			bool mixedChips = outputs[0].ChipType != outputs[1].ChipType || outputs[0].ColorOrder != outputs[1].ColorOrder;
			if (mixedChips && counts.All(x => x > 0))
				throw new InvalidOperationException("Actualiza el firmware a v20 para guardar escenas con chips distintos por salida.");
		}
		if (outputs.Any(output => output.GeometryKind == "dmx512") && firmwareVersion.GetInt32() < 24)
			throw new InvalidOperationException("Actualiza el ESP al firmware v24 para guardar escenas DMX.");
		// The slowest frame interval of the two outputs, plus a 2000 µs margin, sets the rate: an
		// 8000 µs interval gives 1,000,000 / 10,000 = 100, which is clamped to 60, or to 30 before
		// v19.
		double cycleMicroseconds = Enumerable.Range(0, 2).Max(
			index => OutputProfileCatalog.For(outputs[index].Profile).Spec.FrameIntervalMicroseconds);
		int movementRate = (int)(1_000_000 / (cycleMicroseconds + 2_000.0));
		int refreshLimit = firmwareVersion.GetInt32() >= 19 ? 60 : 30;
		int frameHz = Math.Clamp(movementRate, 1, refreshLimit);
		var durationRecordings = new List<(int DurationId, int Memory, int Frames, double Seconds)>();
		long estimatedBytes = 0;
		// Each recording's frame count is limited by the budget left over, and 4 bytes per frame
		// are reserved for its id-table entry.
		foreach (var pair in durationIds)
		{
			using var result = await DeviceStateJson(
				$"window.deviceCycleSeconds({pair.Key.Memory},{pair.Key.Duration.ToString(CultureInfo.InvariantCulture)})");
			double recordingSeconds = SceneCycleTiming.RecordingSeconds(
				pair.Key.Duration,
				result.RootElement.GetDouble());
			int frames = SceneCycleTiming.FrameCount(
				recordingSeconds,
				frameHz,
				availableBytes - estimatedBytes);
			estimatedBytes += frames * 4L;
			durationRecordings.Add((pair.Value, pair.Key.Memory, frames, recordingSeconds));
		}
		if (durationRecordings.Count > 256) throw new InvalidOperationException("La lista admite hasta 256 ciclos diferentes.");
		// Before v29, at most 32 recordings are allowed, each no longer than 20 seconds and with
		// frames times seconds no more than 120.
		if (firmwareVersion.GetInt32() < 29 &&
			(durationRecordings.Count > 32 ||
			 durationRecordings.Any(r => r.Seconds > 20 || r.Frames * r.Seconds > 120)))
			throw new InvalidOperationException("Actualiza la tarjeta al firmware v29 para guardar estos ciclos.");

		// The frame catalog is written to frameFile first, because its size is only known after
		// rendering, and the final file copies it in at the end.
		string file = Path.Combine(FileSystem.CacheDirectory, "nano-" + Guid.NewGuid() + ".bin");
		string frameFile = file + ".frames";
		picking = true;
		// Live output stops and, on v23 and later, the board is put on hold for the whole
		// transfer; the finally block releases it.
		StopAutoConnect();
		try
		{
			await StopLive();
			if (firmwareVersion.GetInt32() >= 23) await DeviceLink.Command(device, "hold");
			await BeginTransfer($"Guardando E{slot:00} · Interfaz {outputOffset / 2 + 1}, espere");
			// exportOrigin is inserted as a JavaScript expression, and its base and spin members
			// are read from it.
			await panel.EvaluateJavaScriptAsync("window.prepareDeviceExport();window.deviceExportBusy=true" +
				(exportOrigin is null ? "" : $";window.deviceExportBase=({exportOrigin}).base;window.deviceExportSpin=({exportOrigin}).spin"));

			const int batchFrames = 24;
			var recordingIds = new List<uint[]>();
			var idsByHash = new Dictionary<string, uint>();
			long renderedFrames = 0;
			long renderTotal = durationRecordings.Sum(r => (long)r.Frames);
			// The id tables come before the catalog in the final file, so frame ids are offset by
			// their total size; checked throws when the size exceeds uint.
			uint frameTableBytes = checked((uint)(renderTotal * 4));
			await using (var scenePayload = File.Create(frameFile))
			{
				foreach (var recording in durationRecordings)
				{
					var localIds = new uint[recording.Frames];
					recordingIds.Add(localIds);
					for (int start = 0; start < recording.Frames; start += batchFrames)
					{
						int count = Math.Min(batchFrames, recording.Frames - start);
						await panel.EvaluateJavaScriptAsync($"window.beginDeviceBatch({recording.Memory},{start},{count},{recording.Frames}," +
							$"{recording.Seconds.ToString(CultureInfo.InvariantCulture)},{counts[0]},{counts[1]},{outputOffset})");
						JsonDocument? batch = null;
						// The batch result is polled up to 2400 times at 35 ms intervals, about 84
						// seconds plus evaluation time, before it counts as a timeout.
						for (int attempt = 0; attempt < 2400; attempt++)
						{
							batch = await DeviceStateJson("window.deviceBatchResult");
							// A JSON null means the batch is not ready yet, so that document is
							// disposed before the next poll.
							if (batch.RootElement.ValueKind is not JsonValueKind.Null) break;
							batch.Dispose(); batch = null;
							await Task.Delay(35);
						}
						using (batch)
						{
							if (batch is null) throw new TimeoutException("No se pudo preparar la escena.");
							var response = batch.RootElement;
							if (response.TryGetProperty("error", out var error)) throw new InvalidDataException(error.GetString());
							var batchFramesElement = response.GetProperty("frames");
							if (batchFramesElement.GetArrayLength() != count) throw new InvalidDataException("Lote de escena incompleto.");

							int localOffset = start;
							foreach (var argument in batchFramesElement.EnumerateArray())
							{
								var data = Convert.FromBase64String(argument.GetProperty("data").GetString()!);
								// Each frame must hold 3 bytes per LED: with counts of 100 and 50,
								// that is 450 bytes.
								if (data.Length != counts.Sum() * 3) throw new InvalidDataException("Fotograma incompleto.");
								byte[]? payloadWhite = argument.TryGetProperty("whiteData", out var whiteElement) ? Convert.FromBase64String(whiteElement.GetString()!) : null;
								var payload = EncodeOutputs(data, payloadWhite, counts, outputs);
								// Frames are deduplicated by SHA-256 hash, so repeated frames
								// share one catalog entry and one id.
								string payloadHash = Convert.ToHexString(SHA256.HashData(payload));
								if (!idsByHash.TryGetValue(payloadHash, out uint id))
								{
									// The id is the entry's byte offset measured from the start of
									// the id tables: with 400 bytes of tables, the first entry
									// gets id 400.
									id = checked((uint)scenePayload.Position + frameTableBytes);
									idsByHash.Add(payloadHash, id);
									byte[] encoded;
									// With equal channel counts, NanoFrameCodec is used; otherwise
									// the payload is copied raw after a leading zero byte.
									if (outputs[0].ColorOrder.Length == outputs[1].ColorOrder.Length)
									{
										encoded = NanoFrameCodec.Encode(payload, outputs[0].ColorOrder.Length);
									}
									else
									{
										encoded = new byte[payload.Length + 1];
										payload.CopyTo(encoded, 1);
									}
									// On v43 and later, the NanoFrameLz output replaces the
									// encoding whenever it is shorter.
									if (firmwareVersion.GetInt32() >= 43)
									{
										byte[] lz4 = NanoFrameLz.Encode(payload);
										if (lz4.Length < encoded.Length) encoded = lz4;
									}
									// Each catalog entry has a 4-byte length prefix in the
									// platform's byte order, followed by the encoded bytes.
									await scenePayload.WriteAsync(BitConverter.GetBytes(encoded.Length));
									await scenePayload.WriteAsync(encoded);
								}
								localIds[localOffset++] = id;
								// The space check runs after every frame and keeps 32768 bytes of
								// headroom.
								if (scenePayload.Length + frameTableBytes + 32768L > availableBytes)
									throw new InvalidOperationException("Esta Cue List excede el espacio disponible.");
								renderedFrames++;
							}
						}
						ReportTransfer(renderedFrames, renderTotal, $"Preparando memoria {recording.Memory + 1}");
					}
				}
			}

			// Offsets give each recording's position in the id tables: recordings of 100 and 50
			// frames start at byte 0 and byte 400.
			uint frameOffset = 0;
			var durations = new List<object>();
			foreach (var recording in durationRecordings)
			{
				durations.Add(new
				{
					id = recording.DurationId,
					frames = recording.Frames,
					offset = frameOffset,
					frameMs = recording.Seconds == 0 ? 1000.0 : recording.Seconds * 1000.0 / recording.Frames
				});
				frameOffset += checked((uint)recording.Frames * 4u);
			}
			var header = new {
				page = slot,
				format = "indexed-rle-v2",
				chipType = outputs[0].ChipType,
				colorOrder = outputs[0].ColorOrder,
				channelCount = outputs[0].ColorOrder.Length,
				firstCount = counts[0],
				secondCount = counts[1],
				outputs = outputs.Select((output, index) => new
				{
					chipType = output.ChipType,
					colorOrder = output.ColorOrder,
					channelCount = output.ColorOrder.Length,
					count = counts[index]
				}),
				frameHz,
				durations,
				cueLists = preparedItems
			};
			byte[] headerBytes = JsonSerializer.SerializeToUtf8Bytes(header);
			// The 12 bytes are the 8-byte magic plus the 4-byte header length, and the header
			// itself may be at most 131072 bytes.
			if (headerBytes.Length > 131072 ||
				12 + headerBytes.Length + frameTableBytes + new FileInfo(frameFile).Length + 32768L > availableBytes)
				throw new InvalidOperationException("La escena no cabe en el espacio disponible.");

			await using (var transferPayload = File.Create(file))
			{
				await transferPayload.WriteAsync(Encoding.ASCII.GetBytes("XRCNANO2"));
				await transferPayload.WriteAsync(BitConverter.GetBytes(headerBytes.Length));
				await transferPayload.WriteAsync(headerBytes);
				foreach (uint[] localIds in recordingIds)
				{
					// BlockCopy writes the ids in their in-memory byte order.
					var bytes = new byte[localIds.Length * 4]; Buffer.BlockCopy(localIds, 0, bytes, 0, bytes.Length);
					await transferPayload.WriteAsync(bytes);
				}
				await using (var catalogRead = File.OpenRead(frameFile))
				{
					await catalogRead.CopyToAsync(transferPayload);
				}
			}
			await panel.EvaluateJavaScriptAsync("window.finishDeviceExport()");
			// Rendering counts as 70 % of the progress, and the upload callback reports the rest.
			transferText.Text = "70 %"; transferBar.Progress = .7;
			await DeviceLink.Upload(device, file, slot, (sent, total) => ReportTransfer(sent, total, $"Guardando E{slot:00}"));
			using var sceneResult = await DeviceLink.Scenes(device);
			// The save succeeds only if some scene in the returned list reports the target slot as
			// selected.
			if (!sceneResult.RootElement.GetProperty("scenes").EnumerateArray().Any(s => s.GetProperty("selected").GetInt32() == slot))
				throw new InvalidDataException("La tarjeta no confirmó esta Cue List en la escena elegida. Revisa la lista antes de repetir el guardado.");
			status.Text = $"Guardado con éxito en E{slot:00}";
		}
		finally
		{
			// Export is finished again here, with errors ignored, so that the file deletion,
			// EndTransfer and hold release still run after a failure.
			try { await panel.EvaluateJavaScriptAsync("window.finishDeviceExport()"); } catch { }
			foreach (var cleanup in new[] { file, frameFile })
				if (File.Exists(cleanup)) File.Delete(cleanup);
			await EndTransfer();
			if (firmwareVersion.GetInt32() >= 23) try { await DeviceLink.Command(device, "release-hold"); } catch { }
		}
	}
}
