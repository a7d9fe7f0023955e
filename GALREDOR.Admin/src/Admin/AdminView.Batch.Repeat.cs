// Out of the build (see GALREDOR.Admin.csproj): two of the four source-preparation variants moved
// out of AdminView.Batch.cs. The import path goes through PrepareImport (AdminView.BatchImportAndRows.cs), the only
// one that sets importKind, and on to PrepareSources.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;
#nullable enable
namespace GALREDOR.Admin
{
    public sealed partial class AdminView
    {
        /// <summary>
        /// Guards run in a fixed order: Refresh first, then access, an open single distribution
        /// job, an approved batch and the path count. Any failing guard throws before the summary
        /// text changes or anything is read.
        /// </summary>
        private async Task PrepareBatch(string[] paths)
        {
            // Refresh reloads repository and config. Either one still null means the publisher has
            // no access, which surfaces as UnauthorizedAccessException.
            await Refresh(); if (repository == null || config == null) throw new UnauthorizedAccessException();
            if (DistributionWorkflow.Active(store.Read<DistributionJob>("distribution-job.json"))) throw new ImportProblem("Bitte zuerst den offenen Einzelauftrag abschließen.");
            if (BatchWorkflow.Approved(Batch().ReadBound())) throw new ImportProblem("Der Gesamtauftrag ist bereits freigegeben. Zum Ändern zuerst zurücksetzen.");
            // An empty selection and one above ContentCapacity.MaximumPackages are both rejected.
            // For example, with a limit of 500, a selection of 501 paths stops here.
            if (paths.Length == 0 || paths.Length > ContentCapacity.MaximumPackages) throw new ImportProblem("Bitte mindestens eine Quelle auswählen; die Dateiliste muss in den verfügbaren Arbeitsspeicher passen.");
            // The repository and keys are copied into locals, so the background import and
            // Batch().Add both work on the state seen at this point, even if a later refresh
            // replaces the fields.
            var snapshot = repository; var keys = config.TrustedKeys;
            batchSummary.Text = "Quellen werden gelesen und geprüft …";
            // A path that is an existing directory is read as a folder; every other path,
            // including one that does not exist, goes to the archive reader. ToArray forces all
            // reads inside Task.Run, off the UI thread.
            var prepared = await Task.Run(() => paths.Select(path => Directory.Exists(path) ? LiveryImport.Folder(path, snapshot, keys, closing.Token) : LiveryImport.Zip(path, importStorageRoot, snapshot, keys, closing.Token)).ToArray(), closing.Token);
            // A view that started closing during the import stops here, before the draft is
            // written.
            closing.Token.ThrowIfCancellationRequested();
            // The draft is stored against the snapshot the sources were checked with.
            Batch().Add(snapshot, prepared);
            RenderBatch(); status.Text = "Gesamtentwurf gespeichert. Noch nichts hochgeladen oder veröffentlicht.";
        }
        /// <summary>
        /// Works like PrepareBatch but uses the publisher content importer, where one folder or
        /// archive can yield several packages. Each package is carried on as a PreparedContent with
        /// its source, manifest and base revision.
        /// </summary>
        private async Task PrepareContentBatch(string[] paths, string mode)
        {
            mode = importKind; await Refresh(); if (repository == null || config == null) throw new UnauthorizedAccessException();
            if (DistributionWorkflow.Active(store.Read<DistributionJob>("distribution-job.json"))) throw new ImportProblem("Bitte zuerst den offenen Einzelauftrag abschließen.");
            if (BatchWorkflow.Approved(Batch().ReadBound())) throw new ImportProblem("Zum Ändern zuerst den freigegebenen Gesamtentwurf zurücksetzen.");
            if (paths.Length == 0 || paths.Length > ContentCapacity.MaximumPackages) throw new ImportProblem("Bitte mindestens eine Quelle auswählen; die Dateiliste muss in den verfügbaren Arbeitsspeicher passen.");
            var snapshot = repository; var keys = config.TrustedKeys;
            batchSummary.Text = "Paketstruktur, Ziele und Dateien werden geprüft …";
            PreparedContent[] prepared;
            // Only the listed exception types become ImportProblem. A ContentImportProblem keeps
            // its own message, data and argument errors get the structure message, and read errors
            // get the read message. Any other exception propagates unchanged.
            try
            {
                prepared = await Task.Run(() => paths.SelectMany(path => Directory.Exists(path) ? PublisherContentImport.Folder(path, mode, snapshot, keys, closing.Token, storageRoot: importStorageRoot) :
                    PublisherContentImport.Zip(path, importStorageRoot, mode, snapshot, keys, closing.Token)).Select(p => new PreparedContent { Source = p.Source, Manifest = p.Manifest, BaseRevision = p.BaseRevision }).ToArray(), closing.Token);
            }
            catch (ContentImportProblem e) { throw new ImportProblem(e.Message); }
            catch (Exception e) when (e is InvalidDataException || e is ArgumentException)
            { throw new ImportProblem("Die Paketstruktur passt nicht zu den freigegebenen Zielen oder überschneidet sich mit einem vorhandenen Paket. Den Entwurf und die Paketstruktur prüfen."); }
            catch (Exception e) when (e is IOException || e is System.ComponentModel.Win32Exception || e is UnauthorizedAccessException)
            { throw new ImportProblem("Die Quelle konnte nicht vollständig und sicher gelesen werden. Gesperrte, veränderte oder verknüpfte Dateien bitte zuerst prüfen. Der vorhandene Entwurf bleibt erhalten."); }
            // A manifest without a pack gets one built from its own id and name; for example,
            // manifest "abc" gets pack "pack-abc". The pack's Kind is then set to importKind in
            // both cases, replacing any kind the pack already had.
            foreach (var p in prepared) { var m = p.Manifest; var pack = m.Pack ?? new ContentPack { Id = "pack-" + p.Manifest.Id, Name = p.Manifest.Name }; m.Pack = pack; p.Manifest.Pack.Kind = importKind; }
            // The cancellation check sits after the pack edits and before Add, so a closing view
            // stores nothing.
            closing.Token.ThrowIfCancellationRequested(); Batch().Add(snapshot, prepared); RenderBatch(); status.Text = "Gemischter Gesamtentwurf gespeichert. Bitte Paketnamen und Ziele vor der Freigabe prüfen. Noch nichts veröffentlicht.";
        }
    }
}
