/*
 * Three plain enums list ingestion outcomes, load phases and status values; none has any
 * behaviour.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenrelix.App.Services;

public enum IngestionOutcome { Ok, PreconditionModelMissing, NoDocuments, Error }

public enum KbLoadPhase { Preparing, Indexing, Building }

public enum KbStatus { Idle, DownloadingModel, Loading, Ready, Failed, NeedsPackage }
