/*
 * Records rendered documents, deletes drafts and resets the local company database, and holds the
 * connection opener these methods share. Each write opens its own short-lived connection through
 * the encrypted connection factory, runs migrations on it, then issues one parameterised
 * statement. Reset works on the database file itself rather than through a connection.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Jalsavo.Application.Sync;
using Jalsavo.Application.Temporal;
using Jalsavo.Application.Timeline;
using Jalsavo.Domain;
using Microsoft.Data.Sqlite;

namespace Jalsavo.Persistence.Sqlite;

public sealed partial class LocalCompanyFileDatabase : ITemporalSnapshotStore, IAcceptedProviderEvidenceLookup, IDocumentTimelineEvidenceStore, IProviderPublishingStore, IProviderPublishingCandidateSource
{
	/// <summary>
	/// Deleting a draft id that has no row affects zero rows and raises no error.
	/// </summary>
	public void DeleteDraft(Guid draftId)
	{
		using var connection = OpenConnection();
		// Migrations run on every new connection before the statement is issued.
		RunMigrations(connection);
		using var command = connection.CreateCommand();
		command.CommandText = "delete from LocalDraftOverlay where DraftId = $id;";
		command.Parameters.AddWithValue("$id", draftId);
		command.ExecuteNonQuery();
	}

	public void SaveRenderedDocument(RenderedDocumentRecord document)
	{
		using var connection = OpenConnection();
		RunMigrations(connection);
		using var command = connection.CreateCommand();
		// There is no conflict clause, so this only adds rows and never updates an existing
		// record.
		command.CommandText = """
insert into RenderedDocument (
    RenderedDocumentId, OrganisationId, SourceInvoiceId, TemplateId, TemplateVersion,
    OutputPath, OutputKind, ChecksumSha256, RenderedAtUtc)
values ($id, $org, $source, $template, $version, $path, $kind, $checksum, $rendered);
""";
		command.Parameters.AddWithValue("$id", document.RenderedDocumentId);
		command.Parameters.AddWithValue("$org", document.OrganisationId);
		command.Parameters.AddWithValue("$source", document.SourceInvoiceId);
		command.Parameters.AddWithValue("$template", document.TemplateId);
		command.Parameters.AddWithValue("$version", document.TemplateVersion);
		command.Parameters.AddWithValue("$path", document.OutputPath);
		command.Parameters.AddWithValue("$kind", document.OutputKind);
		command.Parameters.AddWithValue("$checksum", document.ChecksumSha256);
		// The round-trip "O" format with invariant culture stores the timestamp as ISO 8601 text
		// at full precision, whatever the machine culture.
		command.Parameters.AddWithValue(
			"$rendered",
			document.RenderedAtUtc.ToString("O", CultureInfo.InvariantCulture));
		command.ExecuteNonQuery();
	}

	/// <summary>
	/// Removes only the file at the configured path; if no file exists, nothing happens.
	/// </summary>
	public void Reset()
	{
		if (File.Exists(_databasePath))
			File.Delete(_databasePath);
	}

	/// <summary>
	/// Every method in this file opens its connection here, so all of them go through the encrypted
	/// factory with the same path.
	/// </summary>
	private SqliteConnection OpenConnection()
	{
		return EncryptedSqliteConnectionFactory.Open(_databasePath);
	}
}
