/*
 * Manages the binding between a program directory and a personal data directory, recorded as two
 * matching receipts in an "installation-binding" folder inside each root. Open, reached through
 * Acquire and Initialize, pins both directories and their ancestors, takes a gate named from a
 * Global\ prefix plus the program directory identity, takes a data lease, and then checks both
 * receipts against the pinned identities; the returned lease keeps those handles until Dispose.
 * Adoption of existing data, and recovery of a missing data or program directory, each write a
 * phased record before they change receipts, so a rerun after a crash can resume. Checkpoint
 * callbacks fire after each durable step. The diagnostic methods catch errors and report them as
 * categories in key=value lines.
 */
using System;

using System.ComponentModel;

using System.Globalization;

using System.IO;

using System.Linq;

using System.Runtime.InteropServices;

using System.Security;

using System.Security.Cryptography;

using System.Threading.Tasks;

using GALREDOR.Protocol;



using Microsoft.Win32.SafeHandles;



namespace GALREDOR.Infrastructure;



public sealed class ApplicationInstallationLease : IDisposable

    {

        /// <summary>
        /// Name of the subfolder in both the program root and the data root; every receipt, phase
        /// record and history file of this class lives in one of these two stores.
        /// </summary>
        const string Folder="installation-binding";

        /// <summary>
        /// File name of the binding receipt. Each store holds one, and Open requires the encoded
        /// hashes of the two to be equal.
        /// </summary>
        const string Record="binding.state";

        /// <summary>
        /// Collects every ancestor pin, directory pin, gate, data lease and receipt stream that
        /// Open acquires, so Dispose can release them together.
        /// </summary>
        readonly OverlayPins pins=new();

        bool disposed;

        /// <summary>
        /// Lock shared by RunBorrowedAsync and Dispose. It makes the disposed check and the
        /// borrower count change together, so no borrow starts after Dispose has set disposed, and
        /// Dispose refuses while the count is above zero.
        /// </summary>
        readonly object backgroundGate=new();

        int backgroundBorrowers;

        /// <summary>
        /// Captured when Open constructs the lease, so it is the thread that called Acquire or
        /// Initialize; RequireBoundRoots, and through it RunBorrowedAsync, reject calls from any
        /// other thread.
        /// </summary>
        readonly int ownerThread=Environment.CurrentManagedThreadId;

        /// <summary>
        /// Normalized roots, assigned only as the last step of a successful Open. While they are
        /// empty, RequireBoundRoots fails for any normalized root passed to it.
        /// </summary>
        string acquiredInstall="", acquiredData="";

        public string InstallationId { get; private set; } = "";
        /// <summary>
        /// Copied with dataProfile from the validated program receipt in Open;
        /// RequireCurrentDataFormat and RequireRecoveryDataFormat decide only from these two
        /// fields.
        /// </summary>
        int schema;

        string dataProfile="";

        /// <summary>
        /// Phase record of data adoption, kept in the program store only; that is why
        /// RequireStoreEntries accepts this name only when its intent flag is true.
        /// </summary>
        const string AdoptionRecord="adoption.state";

        /// <summary>
        /// Phase record of RecoverMissingData, written to the program store because the data
        /// directory it rebuilds is absent when recovery starts.
        /// </summary>
        const string DataRecoveryRecord="data-recovery.state";

        /// <summary>
        /// Phase record of RecoverMissingProgram, written to the data store because the program
        /// directory it rebuilds is absent when recovery starts.
        /// </summary>
        const string ProgramRecoveryRecord="program-recovery.state";
        /// <summary>
        /// Runs the full adoption with commit true and returns the installation id;
        /// InspectDataAdoption runs the same checks with commit false and stops before the first
        /// write.
        /// </summary>
        public static string AdoptExistingData(string installRoot,string dataRoot,Action<string>? checkpoint=null)=>AdoptExistingDataCore(installRoot,dataRoot,true,checkpoint);
        public static void InspectDataAdoption(string installRoot,string dataRoot)=>AdoptExistingDataCore(installRoot,dataRoot,false,null);

        /// <summary>
        /// Moves an adoption record through Prepared and Completed. It pins both roots, loads any
        /// existing record, and checks that the recorded binding still matches the pinned
        /// directories. It inspects the personal data tree, then writes the record, the program
        /// receipt, the data receipt and finally the Completed phase. A Completed record returns
        /// early, a Cancelling one blocks, and a Cancelled one is prepared again with a fresh
        /// snapshot.
        /// </summary>
        static string AdoptExistingDataCore(string installRoot,string dataRoot,bool commit,Action<string>? checkpoint)

        {

            installRoot=ModOverlayTransactions.NormalizeRoot(installRoot);

            dataRoot=ModOverlayTransactions.NormalizeRoot(dataRoot);

            // Text checks before any pin: the roots may not overlap after backslashes become
            // slashes, neither may be a drive root (for "D:\" Path.GetPathRoot returns "D:\", so
            // the equality holds), and both must already exist.
            if(ContentClient.Overlaps(installRoot.Replace('\\','/'),dataRoot.Replace('\\','/'))||installRoot==Path.GetPathRoot(installRoot)|| dataRoot==Path.GetPathRoot(dataRoot)||!Directory.Exists(installRoot)||!Directory.Exists(dataRoot))

                throw new IOException("Adoption requires separate existing roots");

            using OverlayPins pins=new();

            // Same pin order as Open: ancestors, program directory, the gate keyed by its
            // identity, the data lease, then the data directory; the gate name matches the one
            // Open, CancelDataAdoption and RecoverMissingData use for this program directory.
            pins.Add(NativeFiles.PinAncestors(installRoot,true));

            var pinnedInstall=pins.Add(new DirectoryPin(installRoot));

            pins.Add(LocalOperationGate.ForIdentity("Global\\GALREDOR.InstallationBinding.",pinnedInstall.Identity));

            pins.Add(new ApplicationDataLease(dataRoot));

            var pinnedData=pins.Add(new DirectoryPin(dataRoot));

            // Each call walks one root's chain of directories and compares every level with the
            // other root's identity, so together they refuse nesting in either direction and two
            // paths that reach one physical directory.
            RequireSeparateIdentities(installRoot,pinnedData.Identity);

            RequireSeparateIdentities(dataRoot,pinnedInstall.Identity);

            string installStore=Path.Combine(installRoot,Folder), dataStore=Path.Combine(dataRoot,Folder);

            DataAdoption? existing=null;

            // The record is read only when the file exists; ReadOwned gets its own pin set, which
            // closes right after the read.
            if(File.Exists(Path.Combine(installStore,AdoptionRecord)))

            {

                pins.Add(NativeFiles.PinAncestors(installStore,true));

                using(OverlayPins adoptionPins=new())
                    existing=PersistedFormat.ReadOwned<DataAdoption>(installStore,AdoptionRecord,adoptionPins);

            }

            if(existing is not null)

            {

                // Rejects unknown schemas, phases or data profiles before any recorded identity is
                // trusted.
                ValidateAdoption(existing);

                pins.Add(NativeFiles.PinAncestors(dataStore,true));

                var pinnedStore=pins.Add(new DirectoryPin(installStore));

                var pinnedDataStore=pins.Add(new DirectoryPin(dataStore));

                // The recorded binding must name the directories pinned now, which refuses a
                // record carried over from another installation or left behind after a root was
                // replaced.
                Validate(existing.Binding,pinnedInstall.Identity,pinnedData.Identity,pinnedStore.Identity,pinnedDataStore.Identity,pins);

                // A Completed adoption is only re-verified: both receipts must still equal the
                // recorded binding, and nothing is written, so repeated calls return the same id.
                if(existing.Phase=="Completed")

                {

                    RequireReceipt(installStore,existing.Binding,pins);

                    RequireReceipt(dataStore,existing.Binding,pins);

                    return existing.Binding.InstallationId;

                }

                if(existing.Phase=="Cancelling")

                    throw new IOException("Finish adoption cancellation before retrying setup");

                // Before a Cancelled adoption may be prepared again, the data store must be empty
                // or absent and the program receipt must be gone.
                if(existing.Phase=="Cancelled")

                {

                    RequireEmptyOrAbsent(dataStore);

                    if(File.Exists(Path.Combine(installStore,Record)))

                        throw new IOException("Cancelled adoption still has an installation receipt");

                }

                // From here the recorded data path is used instead of the argument; Validate has
                // already shown that both reach the same pinned directory.
                dataRoot=existing.Binding.DataPath;

            }

            else

            {

                // Without a record, both stores must be empty or absent, so a fresh adoption
                // cannot write over an existing binding.
                RequireEmptyOrAbsent(installStore);

                RequireEmptyOrAbsent(dataStore);

            }

            // An "app" entry of either kind in the program root stops adoption in both inspect and
            // commit mode.
            if(Directory.Exists(Path.Combine(installRoot,"app"))||File.Exists(Path.Combine(installRoot,"app")))

                throw new IOException("Existing application requires a separate application migration");

            using OverlayPins migrationPins=new();

            // The tree over the data root omits the binding store; its Fingerprint becomes the
            // recorded Snapshot, and RequireUnchanged is repeated around each checkpoint so a
            // change made while a callback runs stops adoption before the next write.
            var tree=new ReadOnlyTree(dataRoot,migrationPins,omitBinding:true);

            var migrationReport=new InstallationMigrationReport();

            InstallationMigrationInspection.InspectPersonal(dataRoot,tree,migrationPins,migrationReport);

            // Any finding from the personal data inspection stops adoption, including in inspect
            // mode.
            if(migrationReport.Findings.Count!=0)

                throw new IOException("Personal state requires review before adoption");

            // When resuming a Prepared record, the current tree must equal the snapshot taken when
            // it was prepared; a file added to the data root after a stop at "AdoptionPrepared"
            // makes the fingerprints differ and throws.
            if(existing is not null&&existing.Phase=="Prepared"&&tree.Fingerprint!=existing.Snapshot)

                throw new IOException("Personal source changed since adoption was prepared");

            tree.RequireUnchanged();

            checkpoint?.Invoke("AdoptionInspected");

            tree.RequireUnchanged();

            if(existing is not null)

            {

                // Program store may hold the receipt, the ledger and the adoption record; data
                // store only the receipt and the ledger. Receipts left by an interrupted run are
                // accepted only if they equal the recorded binding.
                RequireStoreEntries(installStore,true);

                RequireStoreEntries(dataStore,false);

                foreach(var store in new[]{installStore,dataStore})

                {

                    using OverlayPins receiptPins=new();

                    var existingReceipt=ReadPinned(store,receiptPins);

                    if(existingReceipt is not null&&!SameBinding(existingReceipt,existing.Binding))

                        throw new IOException("Conflicting adoption receipt preserved");

                }

            }

            // Inspect mode ends here without writing, returning the recorded id or an empty string
            // when no adoption record exists.
            if(!commit)

                return existing?.Binding.InstallationId??"";

            if(existing is null)

            {

                // Creates the missing store directories, drops the creation pins at once, and pins
                // them again below with PinAncestors before taking their identities.
                NativeFiles.PinOrCreateAncestors(installStore)?.Dispose();

                NativeFiles.PinOrCreateAncestors(dataStore)?.Dispose();

                pins.Add(NativeFiles.PinAncestors(installStore,true));

                pins.Add(NativeFiles.PinAncestors(dataStore,true));

                var installDir=pins.Add(new DirectoryPin(installStore));

                var dataDir=pins.Add(new DirectoryPin(dataStore));

                // Checked again after creation, so entries that appeared between the first
                // emptiness check and the pinning are refused.
                RequireEmptyOrAbsent(installStore);

                RequireEmptyOrAbsent(dataStore);

                // New binding: schema 2, the current data profile, a random id, both recorded
                // paths and the four identities pinned above.
                existing=new DataAdoption

                {

                    Snapshot=tree.Fingerprint,

                    Binding=new InstallationBinding

                {

                    Schema=2,DataProfile="ops-personal-20261001-v3",

                    InstallationId=Wire.RandomId(),InstallPath=installRoot,DataPath=dataRoot,

                    InstallIdentity=pinnedInstall.Identity,DataIdentity=pinnedData.Identity,

                    InstallStoreIdentity=installDir.Identity,DataStoreIdentity=dataDir.Identity

                    }

                };

                // The record is written before any receipt, so a stop after this point leaves a
                // Prepared record that the next call resumes, subject to the snapshot check.
                new ProtectedLocalState(installStore).Write(AdoptionRecord,existing);

                checkpoint?.Invoke("AdoptionPrepared");

            }

            else if(existing.Phase=="Cancelled")

            {

                // A Cancelled record is reused: its snapshot is replaced by the current
                // fingerprint and its phase returns to Prepared before receipts are written.
                RequireStoreEntries(installStore,true);

                existing.Snapshot=tree.Fingerprint;

                existing.Phase="Prepared";

                new ProtectedLocalState(installStore).Write(AdoptionRecord,existing);

                checkpoint?.Invoke("AdoptionPrepared");

            }

            RequireStoreEntries(installStore,true);

            RequireStoreEntries(dataStore,false);

            tree.RequireUnchanged();

            // Program receipt first, then data receipt. WriteOrVerifyReceipt leaves an equal
            // receipt in place, so a rerun after a stop between the two steps continues instead of
            // failing.
            WriteOrVerifyReceipt(installStore,existing.Binding);

            checkpoint?.Invoke("AdoptionInstallationBound");

            tree.RequireUnchanged();

            WriteOrVerifyReceipt(dataStore,existing.Binding);

            checkpoint?.Invoke("AdoptionDataBound");

            tree.RequireUnchanged();

            // Both receipts are read again under fresh pins before Completed is written; Open
            // accepts an adoption record only in the Completed phase with an equal binding.
            using(OverlayPins finalPins=new())

            {

                RequireReceipt(installStore,existing.Binding,finalPins);

                RequireReceipt(dataStore,existing.Binding,finalPins);

                existing.Phase="Completed";

                new ProtectedLocalState(installStore).Write(AdoptionRecord,existing);

            }

            checkpoint?.Invoke("AdoptionCompleted");

            return existing.Binding.InstallationId;

        }

        /// <summary>
        /// Undoes an adoption in the reverse order: it writes Cancelling, deletes the data receipt
        /// and ledger, deletes the program receipt, then writes Cancelled. A record must exist,
        /// because ReadOwned is called without a File.Exists check, and it must match the pinned
        /// directories just as in adoption.
        /// </summary>
        public static void CancelDataAdoption(string installRoot,string dataRoot,Action<string>? checkpoint=null)

        {

            installRoot=ModOverlayTransactions.NormalizeRoot(installRoot);

            dataRoot=ModOverlayTransactions.NormalizeRoot(dataRoot);

            if(!Directory.Exists(installRoot)||!Directory.Exists(dataRoot)) throw new IOException("Missing adoption roots");

            using OverlayPins pins=new();

            pins.Add(NativeFiles.PinAncestors(installRoot,true));

            var pinnedInstall=pins.Add(new DirectoryPin(installRoot));

            pins.Add(LocalOperationGate.ForIdentity("Global\\GALREDOR.InstallationBinding.",pinnedInstall.Identity));

            pins.Add(new ApplicationDataLease(dataRoot));

            var pinnedData=pins.Add(new DirectoryPin(dataRoot));

            RequireSeparateIdentities(installRoot,pinnedData.Identity); RequireSeparateIdentities(dataRoot,pinnedInstall.Identity);

            string installStore=Path.Combine(installRoot,Folder),dataStore=Path.Combine(dataRoot,Folder);

            pins.Add(NativeFiles.PinAncestors(installStore,true));

            pins.Add(NativeFiles.PinAncestors(dataStore,true));

            var pinnedInstallStore=pins.Add(new DirectoryPin(installStore));

            var pinnedDataStore=pins.Add(new DirectoryPin(dataStore));

            DataAdoption adoption;

            using(OverlayPins adoptionPins=new())

                adoption=PersistedFormat.ReadOwned<DataAdoption>(installStore,AdoptionRecord,adoptionPins);

            ValidateAdoption(adoption);

            Validate(adoption.Binding,pinnedInstall.Identity,pinnedData.Identity,pinnedInstallStore.Identity,pinnedDataStore.Identity,pins);

            // An installed program blocks cancellation: an "app" entry of either kind, a
            // "bootstrap-state" file, or a non-empty "bootstrap-state" directory. An empty
            // "bootstrap-state" directory does not block it.
            if(Directory.Exists(Path.Combine(installRoot,"app"))||File.Exists(Path.Combine(installRoot,"app"))||File.Exists(Path.Combine(installRoot,"bootstrap-state"))||(Directory.Exists(Path.Combine(installRoot,"bootstrap-state"))&&Directory.EnumerateFileSystemEntries(Path.Combine(installRoot,"bootstrap-state")).Any()))

                throw new IOException("Installed application requires coordinated uninstallation, not adoption cancellation");

            RequireStoreEntries(installStore,true);

            RequireStoreEntries(dataStore,false);

            // Every receipt still present must equal the recorded binding, and once Cancelled no
            // receipt may exist at all.
            foreach(var store in new[]{installStore,dataStore})

            {

                using OverlayPins receiptPins=new();

                var receipt=ReadPinned(store,receiptPins);

                if(receipt is not null && !SameBinding(receipt,adoption.Binding)) throw new IOException("Conflicting receipt preserved during cancellation");

                if(adoption.Phase=="Cancelled" && receipt is not null) throw new IOException("Cancelled adoption has a new receipt; preserve it");

            }

            // Cancelling an already Cancelled adoption returns without any write.
            if(adoption.Phase=="Cancelled")

                return;

            // Cancelling is recorded before anything is deleted; until a rerun finishes,
            // AdoptExistingData refuses this record.
            adoption.Phase="Cancelling";

            new ProtectedLocalState(installStore).Write(AdoptionRecord,adoption);

            checkpoint?.Invoke("AdoptionCancelling");

            RequireStoreEntries(installStore,true);

            RequireStoreEntries(dataStore,false);

            // The data side is released first and the program receipt last, the reverse of the
            // order in which adoption writes them.
            DeleteAdoptionReceipt(dataStore,adoption.Binding);

            string ledgerPath=Path.Combine(dataStore,".ops-files");

            // The ledger file is deleted only when it is the only entry left in the data store and
            // its evidence identity equals the ledger identity that InspectFormat reports.
            if(File.Exists(ledgerPath))

            {

                if(Directory.EnumerateFileSystemEntries(dataStore).Any(p=>p!=ledgerPath))

                    throw new IOException("Unexpected adoption metadata preserved");

                var format=new LocalFileLedger(dataStore).InspectFormat();

                FileEvidence expected;

                using(var stream=File.OpenRead(ledgerPath)) expected=LocalFileLedger.Evidence(stream);

                if(expected.Identity!=format.LedgerIdentity)

                    throw new IOException("Adoption ledger changed");

                using var pin=new OwnedFilePin(ledgerPath,expected);

                pin.Delete();

            }

            checkpoint?.Invoke("AdoptionDataReleased");

            RequireStoreEntries(installStore,true);

            DeleteAdoptionReceipt(installStore,adoption.Binding);

            checkpoint?.Invoke("AdoptionInstallationReleased");

            adoption.Phase="Cancelled";

            new ProtectedLocalState(installStore).Write(AdoptionRecord,adoption);

            checkpoint?.Invoke("AdoptionCancelled");

        }

        /// <summary>
        /// Deletes a receipt only if it still equals the expected binding; an absent receipt
        /// returns. The ledger evidence is taken inside the pin scope, and that scope closes the
        /// FileStream that ReadPinned opened with FileShare.Read, which does not share delete
        /// access, before OwnedFilePin deletes the file.
        /// </summary>
        static void DeleteAdoptionReceipt(string root,InstallationBinding expected)

        {

            FileEvidence? evidence=null;

            using(var pins=new OverlayPins())

            {

                var current=ReadPinned(root,pins);

                if(current is null) return;

                if(!SameBinding(current,expected)) throw new IOException("Changed adoption receipt preserved");

                evidence=new LocalFileLedger(root).EvidenceFor(Record);

            }

            using var pin=new OwnedFilePin(Path.Combine(root,Record),evidence!);

            pin.Delete();

        }

        /// <summary>
        /// Used by Open: a directory at the adoption record path is refused, an absent record
        /// passes, and a present record must be Completed with a binding equal to the program
        /// receipt.
        /// </summary>
        static void RequireCompletedAdoption(string root,InstallationBinding binding,OverlayPins pins)

        {

            var path=Path.Combine(root,AdoptionRecord);

            if(Directory.Exists(path))

                throw new IOException("Adoption record path occupied");

            if(!File.Exists(path)) return;

            var adoption=PersistedFormat.ReadOwned<DataAdoption>(root,AdoptionRecord,pins);

            ValidateAdoption(adoption);

            if(adoption.Phase!="Completed" || !SameBinding(adoption.Binding,binding))

                throw new IOException("Explicit data adoption must be completed before startup");

        }

        /// <summary>
        /// Accepts only adoption schema 1, one of four phases, a binding of schema 2 and the
        /// current data profile. The results of the AdministrationRules.Hash calls are discarded,
        /// so only their effects or exceptions matter here.
        /// </summary>
        static void ValidateAdoption(DataAdoption intent)

        {

            if(intent.Schema!=1 || Array.IndexOf(new[]{"Prepared","Completed","Cancelling","Cancelled"},intent.Phase)<0 ||

                intent.Binding is null || intent.Binding.Schema!=2 || intent.Binding.DataProfile!="ops-personal-20261001-v3")

                throw new IOException("Unknown data adoption contract");

            AdministrationRules.Hash(intent.Snapshot); AdministrationRules.Hash(intent.Binding.InstallationId);
        }

        /// <summary>
        /// Compares hashes of the encoded bindings, so a difference in any encoded field, such as a
        /// path or an identity, makes them unequal.
        /// </summary>
        static bool SameBinding(InstallationBinding a,InstallationBinding b)=>Wire.Hash(Wire.Encode(a))==Wire.Hash(Wire.Encode(b));

        /// <summary>
        /// A missing receipt counts as a conflict just like a different one.
        /// </summary>
        static void RequireReceipt(string root,InstallationBinding binding,OverlayPins pins)

        {

            var current=ReadPinned(root,pins);

            if(current is null || !SameBinding(current,binding))

                throw new IOException("Conflicting data adoption receipt preserved");

        }

        /// <summary>
        /// Writes the receipt only when none exists. An equal receipt is left as it is, a different
        /// one throws, and a directory at the receipt path throws.
        /// </summary>
        static void WriteOrVerifyReceipt(string root,InstallationBinding binding)

        {

            using(var pins=new OverlayPins())

            {

                var existing=ReadPinned(root,pins);

                if(existing is not null)

                {

                    if(!SameBinding(existing,binding))

                        throw new IOException("Conflicting data adoption receipt preserved");

                    return;

                }

            }

            if(Directory.Exists(Path.Combine(root,Record)))

                throw new IOException("Receipt path occupied");

            new ProtectedLocalState(root).Write(Record,binding);

        }

        /// <summary>
        /// A file at the path throws; a directory is checked for reparse points and must have no
        /// entries; an absent path passes.
        /// </summary>
        static void RequireEmptyOrAbsent(string root)

        {

            if(File.Exists(root))

                throw new IOException("Binding directory path occupied");

            if(Directory.Exists(root)){SafePaths.EnsureNoReparsePoints(root);if(Directory.EnumerateFileSystemEntries(root).Any())throw new IOException("Existing binding requires its original installation");}

        }

        /// <summary>
        /// Lists the store's entries and refuses any subdirectory or unknown name. With intent true
        /// the allowed names are the receipt, ".ops-files" and the adoption record; with intent
        /// false the adoption record is refused too.
        /// </summary>
        static void RequireStoreEntries(string root,bool intent)

        {

            foreach(var path in Directory.EnumerateFileSystemEntries(root))

            {

                var name=Path.GetFileName(path);

                if(Directory.Exists(path)||(name!=Record&&name!=".ops-files"&&(!intent||name!=AdoptionRecord)))

                    throw new IOException("Unrecognized adoption metadata preserved");

            }

        }

        /// <summary>
        /// Only schema 2 with the current data profile counts as current; anything else needs a
        /// migration.
        /// </summary>
        public void RequireCurrentDataFormat()

        {

            if(disposed) throw new ObjectDisposedException(nameof(ApplicationInstallationLease));

            if(schema!=2 || dataProfile!="ops-personal-20261001-v3")

                throw new IOException("Personal data format requires an explicit verified migration");

        }

        /// <summary>
        /// Schema 1 passes without a profile check; schema 2 passes only with the current profile;
        /// any other schema fails through RequireCurrentDataFormat.
        /// </summary>
        public void RequireRecoveryDataFormat()

        {

            if(disposed) throw new ObjectDisposedException(nameof(ApplicationInstallationLease));

            if(schema!=1) RequireCurrentDataFormat();

        }

        /// <summary>
        /// Checks that the lease is live, used from its owning thread, and bound to the same roots;
        /// both sides are normalized and compared without regard to case.
        /// </summary>
        internal void RequireBoundRoots(string installRoot,string dataRoot)

        {

            if(disposed||Environment.CurrentManagedThreadId!=ownerThread)

                throw new IOException("Installation lease is inactive or belongs to another thread");

            if(!string.Equals(acquiredInstall,ModOverlayTransactions.NormalizeRoot(installRoot),StringComparison.OrdinalIgnoreCase)||

                !string.Equals(acquiredData,ModOverlayTransactions.NormalizeRoot(dataRoot),StringComparison.OrdinalIgnoreCase))

                throw new IOException("Installation lease belongs to different roots");

            RequireCurrentDataFormat();

        }

        /// <summary>
        /// Private, so a lease exists only through Open, which fills its fields in order and
        /// disposes it on failure.
        /// </summary>
        ApplicationInstallationLease(){}



        /// <summary>
        /// Acquire requires both roots to exist and both receipts to be present; it never writes.
        /// </summary>
        public static ApplicationInstallationLease Acquire(string installRoot,string dataRoot)=>Open(installRoot,dataRoot,false);



        /// <summary>
        /// Initialize skips the data-root existence check, may create both stores and write missing
        /// receipts, and requires the current data format.
        /// </summary>
        public static ApplicationInstallationLease Initialize(string installRoot,string dataRoot,Action<string>? checkpoint=null)=>Open(installRoot,dataRoot,true,checkpoint);



        /// <summary>
        /// Reads the program receipt, checks its format, and requires the stored data path to be at
        /// least four characters with a drive letter, a colon and a backslash: "D:\Data" passes,
        /// while "D:\" and "\\host\share" fail. A full Acquire then confirms the binding before the
        /// path is returned.
        /// </summary>
        public static string ResolveDataRoot(string installRoot)

        {

            installRoot=ModOverlayTransactions.NormalizeRoot(installRoot);

            using OverlayPins pins=new();

            var binding=ReadPinned(Path.Combine(installRoot,Folder),pins)

                ?? throw new IOException("Missing installation association");

            if(binding.Schema!=2 || binding.DataProfile!="ops-personal-20261001-v3" || binding.DataPath is null || binding.DataPath.Length<4 ||

                !char.IsLetter(binding.DataPath[0]) || binding.DataPath[1]!=':' || binding.DataPath[2]!='\\')

                throw new IOException("Unknown local personal data association");

            using(var lease=Acquire(installRoot,binding.DataPath))

            {

                lease.RequireCurrentDataFormat();

                if(lease.InstallationId!=binding.InstallationId)

                    throw new IOException("Installation association changed");

            }

            return binding.DataPath;

        }

        /// <summary>
        /// Finds a binding from whichever selected root holds a receipt, preferring the data
        /// receipt. If both hold one they must be equal. The binding is then confirmed by acquiring
        /// a lease on its stored paths and by checking that each selected root holding a receipt is
        /// the recorded directory.
        /// </summary>
        public static InstallationBinding? ResolveSetupBinding(string installRoot,string dataRoot)

        {

            installRoot=ModOverlayTransactions.NormalizeRoot(installRoot);

            dataRoot=ModOverlayTransactions.NormalizeRoot(dataRoot);

            using var proof=new OverlayPins();

            // Pins added here go into proof and stay held until the method returns, including
            // while the lease below is acquired.
            InstallationBinding? Read(string root)

            {

                SafePaths.EnsureNoReparsePoints(root);

                if(!Directory.Exists(root)) return null;

                proof.Add(NativeFiles.PinAncestors(root,true));

                string folder=Path.Combine(root,Folder);

                if(!Directory.Exists(folder)) return null;

                proof.Add(NativeFiles.PinAncestors(folder,true));

                return ReadPinned(folder,proof);

            }

            var dataReceipt=Read(dataRoot);

            var installReceipt=Read(installRoot);

            var binding=dataReceipt??installReceipt;

            if(binding is null) return null;

            if(dataReceipt is not null && installReceipt is not null &&

                Wire.Hash(Wire.Encode(dataReceipt))!=Wire.Hash(Wire.Encode(installReceipt)))

                throw new IOException("Conflicting installation binding receipts");

            // The lease uses the recorded paths, not the selected ones; the identity checks below
            // link the selected roots to them.
            using(var lease=Acquire(binding.InstallPath,binding.DataPath))

            {

                lease.RequireCurrentDataFormat();

                if(lease.InstallationId!=binding.InstallationId)

                    throw new IOException("Installation association changed");

                if(dataReceipt is not null)

                {

                    using var data=new DirectoryPin(dataRoot);

                    if(data.Identity!=binding.DataIdentity)

                        throw new IOException("Installation binding identity mismatch");

                }

                if(installReceipt is not null)

                {

                    using var program=new DirectoryPin(installRoot);

                    if(program.Identity!=binding.InstallIdentity)

                        throw new IOException("Installation binding identity mismatch");

                }

            }

            return binding;

        }



        /// <summary>
        /// Builds a lease. It checks the roots, pins them and takes the gate and data lease, then
        /// reads both receipts. When initializing it may create the stores and write missing
        /// receipts, checkpointing after each write. Finally it requires the receipts to match each
        /// other and the pinned identities, and requires any adoption or recovery record to be
        /// completed.
        /// </summary>
        static ApplicationInstallationLease Open(string installRoot,string dataRoot,bool initialize,Action<string>? checkpoint=null)

        {

            var lease=new ApplicationInstallationLease();

            try

            {

                installRoot=ModOverlayTransactions.NormalizeRoot(installRoot);

                dataRoot=ModOverlayTransactions.NormalizeRoot(dataRoot);

                if(ContentClient.Overlaps(installRoot.Replace('\\','/'),dataRoot.Replace('\\','/'))||installRoot==Path.GetPathRoot(installRoot)|| dataRoot==Path.GetPathRoot(dataRoot))

                    throw new IOException("Installation and data roots must be separate directories");

                if(!Directory.Exists(installRoot) || (!initialize&&!Directory.Exists(dataRoot)))

                    throw new IOException("Missing installation or data directory");

                // Every handle goes into lease.pins, so the catch below releases everything
                // acquired so far by disposing the lease.
                lease.pins.Add(NativeFiles.PinAncestors(installRoot,true));

                var pinnedInstall=lease.pins.Add(new DirectoryPin(installRoot));

                lease.pins.Add(LocalOperationGate.ForIdentity("Global\\GALREDOR.InstallationBinding.",pinnedInstall.Identity));

                lease.pins.Add(new ApplicationDataLease(dataRoot));

                var pinnedData=lease.pins.Add(new DirectoryPin(dataRoot));

                RequireSeparateIdentities(installRoot,pinnedData.Identity);RequireSeparateIdentities(dataRoot,pinnedInstall.Identity);

                string storePath=Path.Combine(installRoot,Folder), dataStore=Path.Combine(dataRoot,Folder);

                if(initialize)

                {

                    // Without a program receipt, an "app" directory or a non-empty data root means
                    // content from before binding existed, which needs a migration instead of a
                    // fresh binding.
                    if(!File.Exists(Path.Combine(storePath,Record))&&Directory.Exists(Path.Combine(installRoot,"app")))

                        throw new IOException("Legacy installation requires a verified migration");

                    if(!File.Exists(Path.Combine(storePath,Record))&&Directory.GetFileSystemEntries(dataRoot).Length!=0)

                        throw new IOException("Existing personal data requires a verified migration");

                    NativeFiles.PinOrCreateAncestors(storePath)?.Dispose();

                    NativeFiles.PinOrCreateAncestors(dataStore)?.Dispose();

                }

                lease.pins.Add(NativeFiles.PinAncestors(storePath,true));

                lease.pins.Add(NativeFiles.PinAncestors(dataStore,true));

                var storeDir=lease.pins.Add(new DirectoryPin(storePath));

                var dataDir=lease.pins.Add(new DirectoryPin(dataStore));

                // Receipt streams are added to lease.pins, so the receipts stay open for the whole
                // lease.
                var installReceipt=ReadPinned(storePath,lease.pins);

                var dataReceipt=ReadPinned(dataStore,lease.pins);

                // An adoption record, even a directory with that name, requires a program receipt
                // and a Completed adoption equal to it.
                if(File.Exists(Path.Combine(storePath,AdoptionRecord))||Directory.Exists(Path.Combine(storePath,AdoptionRecord)))

                {

                    if(installReceipt is null) throw new IOException("Explicit data adoption must complete before initialization");

                    RequireCompletedAdoption(storePath,installReceipt,lease.pins);

                }

                if(installReceipt is null)

                {

                    // A fresh binding is allowed only when initializing, with no data receipt and
                    // with both stores empty.
                    if(!initialize || dataReceipt is not null || Directory.GetFileSystemEntries(storePath).Length!=0 || Directory.GetFileSystemEntries(dataStore).Length!=0)

                        throw new IOException("Missing or ambiguous installation binding");

                    installReceipt=new InstallationBinding{Schema=2,DataProfile="ops-personal-20261001-v3",InstallationId=Wire.RandomId(),InstallPath=installRoot,DataPath=dataRoot,InstallIdentity=pinnedInstall.Identity,DataIdentity=pinnedData.Identity,InstallStoreIdentity=storeDir.Identity,DataStoreIdentity=dataDir.Identity};

                    new ProtectedLocalState(storePath).Write(Record,installReceipt);

                    checkpoint?.Invoke("InstallationBound");

                    // Read back through ReadPinned, so the receipt validated below is the one on
                    // disk with its ledger evidence.
                    installReceipt=ReadPinned(storePath,lease.pins);

                }

                Validate(installReceipt,pinnedInstall.Identity,pinnedData.Identity,storeDir.Identity,dataDir.Identity,lease.pins);

                // Acquire does not check the data format itself; callers such as ResolveDataRoot
                // call RequireCurrentDataFormat afterwards.
                lease.schema=installReceipt.Schema;

                lease.dataProfile=installReceipt.DataProfile;

                if(initialize)

                    lease.RequireCurrentDataFormat();

                // A missing data receipt is repaired only by Initialize, and only when the data
                // root holds nothing except an empty store; a stop after "InstallationBound" is
                // finished this way by a rerun.
                if(dataReceipt is null)

                {

                    if(!initialize)

                        throw new IOException("Incomplete installation binding");

                    if(Directory.GetFileSystemEntries(dataStore).Length!=0 || Directory.GetFileSystemEntries(dataRoot).Any(p=>!string.Equals(p,dataStore,StringComparison.OrdinalIgnoreCase)))

                        throw new IOException("Unrecognized data binding preserved");

                    new ProtectedLocalState(dataStore).Write(Record,installReceipt);

                    checkpoint?.Invoke("DataBound");

                    dataReceipt=ReadPinned(dataStore,lease.pins);

                }

                Validate(dataReceipt,pinnedInstall.Identity,pinnedData.Identity,storeDir.Identity,dataDir.Identity,lease.pins);

                // Both receipts must be equal in every encoded field, not only in their
                // identities.
                if(Wire.Hash(Wire.Encode(installReceipt))!=Wire.Hash(Wire.Encode(dataReceipt)))

                    throw new IOException("Conflicting installation binding receipts");

                // A recovery record left in either store must be Completed with an After binding
                // equal to the receipt before the lease is handed out.
                RequireProgramRecoveryComplete(dataStore,installReceipt);

                RequireDataRecoveryComplete(storePath,installReceipt);

                lease.InstallationId=installReceipt.InstallationId;

                lease.acquiredInstall=installRoot;

                lease.acquiredData=dataRoot;

                return lease;

            }

            catch

            {

                lease.Dispose();

                throw;

            }

        }



        /// <summary>
        /// Checks the receipt shape. Schema 1 needs an empty profile; schema 2 needs a non-blank
        /// profile of at most 128 characters. The id must be 64 lowercase hex digits, and the four
        /// identities must equal the pinned ones. Then the stored paths are pinned again to confirm
        /// they still reach the pinned directories.
        /// </summary>
        static void Validate(InstallationBinding value,string install,string data,string installStore,string dataStore,OverlayPins pins)

        {

            if((value.Schema!=1&&value.Schema!=2)||(value.Schema==1&&value.DataProfile!="")||

                (value.Schema==2&&(string.IsNullOrWhiteSpace(value.DataProfile)||value.DataProfile.Length>128))||

                value.InstallationId is null||value.InstallationId.Length!=64||value.InstallationId.Any(c=>!"0123456789abcdef".Contains(c))||

                value.InstallIdentity!=install||value.DataIdentity!=data||value.InstallStoreIdentity!=installStore||

                value.DataStoreIdentity!=dataStore)

                throw new IOException("Installation binding identity mismatch");

            pins.Add(NativeFiles.PinAncestors(value.InstallPath,true));

            pins.Add(NativeFiles.PinAncestors(value.DataPath,true));

            using var currentInstall=new DirectoryPin(value.InstallPath);

            using var currentData=new DirectoryPin(value.DataPath);

            if(currentInstall.Identity!=install || currentData.Identity!=data)

                throw new IOException("Installation or data location changed");

        }

        /// <summary>
        /// Returns null when no receipt file exists. Otherwise it opens the file into pins and
        /// requires its size, handle identity and hash to match the ledger evidence; it must have
        /// one link, be neither a reparse point nor a directory, and be at most 131072 bytes. Only
        /// then is the content read through ProtectedLocalState.
        /// </summary>
        static InstallationBinding? ReadPinned(string root,OverlayPins pins)

        {

            string path=SafePaths.Resolve(root,Record);

            if(!File.Exists(path)) return null;

            var expected=new LocalFileLedger(root).EvidenceFor(Record);

            var stream=pins.Add(new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read));

            var info=NativeFiles.Info(stream.SafeFileHandle);

            if(stream.Length>131072| info.Links!=1 | ((FileAttributes)info.Attributes&(FileAttributes.ReparsePoint|FileAttributes.Directory))!=0|| NativeFiles.Identity(stream.SafeFileHandle)!=expected.Identity|| stream.Length!=expected.Size||Wire.Hash(stream)!=expected.Hash)

                throw new IOException("Installation receipt ownership changed");

            return new ProtectedLocalState(root).Read<InstallationBinding>(Record)??throw new IOException("Missing installation receipt");

        }

        /// <summary>
        /// Walks from path up to its drive root and throws if any level has the other identity: for
        /// "C:\A\B" it pins "C:\A\B", "C:\A" and "C:\", and stops when GetDirectoryName returns
        /// null.
        /// </summary>
        static void RequireSeparateIdentities(string path,string other)

        {

            for(string? current=path;!string.IsNullOrEmpty(current);current=Path.GetDirectoryName(current))

            {

                using var pin=new DirectoryPin(current);

                if(pin.Identity==other)

                    throw new IOException("Physical installation/data overlap");

            }

        }



        /// <summary>
        /// Runs work on the thread pool while counting it as a borrower, so Dispose refuses to
        /// release the pins while work is running. The count is raised under the lock only if not
        /// disposed, and lowered either when the task ends or when Task.Run itself throws.
        /// </summary>
        internal Task<T> RunBorrowedAsync<T>(string install,string data,Func<T> work)

        {

            RequireBoundRoots(install,data);

            lock(backgroundGate)

            {

                if(disposed) throw new ObjectDisposedException(nameof(ApplicationInstallationLease));

                backgroundBorrowers++;

            }

            try

            {

                return Task.Run(() =>

                {

                    try {return work();}

                    finally {lock(backgroundGate) backgroundBorrowers--;}

                });

            }

            catch

            {

                lock(backgroundGate) backgroundBorrowers--;

                throw;

            }

        }

        /// <summary>
        /// The check and the flag change happen under the lock. If work is still running it throws
        /// without setting disposed, so a later Dispose can still release the pins; a second
        /// Dispose after success returns.
        /// </summary>
        public void Dispose()

        {

            lock(backgroundGate)

            {

                if(disposed) return;

                if(backgroundBorrowers!=0)

                    throw new IOException("Installation lease still has active background work");

                disposed=true;

            }

            pins.Dispose();

        }

        /// <summary>
        /// Passes when the root has no store or no receipt. A receipt present there must carry the
        /// expected installation id, and the root must equal expected.DataPath when compared
        /// without regard to case.
        /// </summary>
        internal static void RequireCompatibleDataRecoverySelection(string installRoot,InstallationBinding expected)

        {

            var store=Path.Combine(installRoot,Folder);

            if(!Directory.Exists(store))

                return;

            using(var pins=new OverlayPins())

            {

                pins.Add(NativeFiles.PinAncestors(store,true));

                var existing=ReadPinned(store,pins);

                if(existing is not null &&(!string.Equals(installRoot,expected.DataPath,StringComparison.OrdinalIgnoreCase)||existing.InstallationId!=expected.InstallationId))

                    throw new IOException("Conflicting installation binding receipts");

            }

        }

        /// <summary>
        /// Read-only check under the program directory gate; returns the binding whose data
        /// directory needs recovery, or null when none is needed.
        /// </summary>
        public static InstallationBinding? InspectMissingData(string installRoot)

        {

            SafePaths.EnsureNoReparsePoints(installRoot);

            if(!Directory.Exists(installRoot)) return null;

            using var ancestors=NativeFiles.PinAncestors(installRoot,true);

            using var pin=new DirectoryPin(installRoot);

            using var gate=LocalOperationGate.ForIdentity("Global\\GALREDOR.InstallationBinding.",pin.Identity);

            using var pins=new OverlayPins();

            return MissingDataPlan(installRoot,pins,out _);

        }

        /// <summary>
        /// Returns null when no record exists. The record must be schema 1, Prepared or Completed,
        /// and have Before; a Completed one must also have After. Any stored prior adoption must be
        /// Completed and equal Before.
        /// </summary>
        static MissingDataRecovery? ReadDataRecovery(string store)

        {

            using var pins=new OverlayPins();

            if(!File.Exists(Path.Combine(store,DataRecoveryRecord))) return null;

            var record=PersistedFormat.ReadOwned<MissingDataRecovery>(store,DataRecoveryRecord,pins);

            if(record.Schema!=1 ||(record.Phase!="Prepared"&&record.Phase!="Completed")||record.Before is null ||(record.Phase=="Completed"&&record.After is null))

                throw new IOException("Unknown data recovery record");

            AdministrationRules.Hash(record.Operation);

            if(record.PreviousAdoption is not null)

            {

                ValidateAdoption(record.PreviousAdoption);

                if(record.PreviousAdoption.Phase!="Completed"||!SameBinding(record.PreviousAdoption.Binding,record.Before))

                    throw new IOException("Conflicting prior adoption receipt preserved");

            }

            return record;

        }

        /// <summary>
        /// True when nothing exists at the path, false for a directory, and throws when a file is
        /// there.
        /// </summary>
        static bool DataDirectoryMissing(string path)

        {

            SafePaths.EnsureNoReparsePoints(path);

            try

            {

                if((File.GetAttributes(path)&FileAttributes.Directory)==0)

                    throw new IOException("Data recovery destination occupied");

                return false;

            }

            catch(FileNotFoundException)

            {return true;}

            catch(DirectoryNotFoundException)

            {return true;}

        }

        /// <summary>
        /// Decides whether data recovery applies. It returns null when there is no store, no
        /// program receipt, or an existing data directory without a Prepared record. Otherwise it
        /// checks the format, confirms that installRoot is the recorded program directory, pins the
        /// data path's parent and checks any recovery and adoption records against the receipt.
        /// </summary>
        static InstallationBinding? MissingDataPlan(string installRoot,OverlayPins pins,out MissingDataRecovery? recovery)

        {

            recovery=null;

            var store=Path.Combine(installRoot,Folder);

            if(!Directory.Exists(store)) return null;

            pins.Add(NativeFiles.PinAncestors(store,true));

            InstallationBinding? before;

            using(var installPins=new OverlayPins())

                before=ReadPinned(store,installPins);

            if(before is null) return null;

            recovery=ReadDataRecovery(store);

            bool prepared=recovery?.Phase=="Prepared";

            if(!prepared && !DataDirectoryMissing(before.DataPath))

                return null;

            if(before.Schema!=2||before.DataProfile!="ops-personal-20261001-v3")

                throw new IOException("Personal data format requires an explicit verified migration");

            AdministrationRules.Hash(before.InstallationId);

            InstallationSetupInspection.PinSeparatePaths(before.DataPath,before.InstallPath,pins);

            using(var programParent=new DirectoryPin(installRoot))

            using(var currentProgram=new DirectoryPin(before.InstallPath))

            using(var storeDir=new DirectoryPin(store))

            {

                // installRoot and the recorded program path must both reach the recorded program
                // identity, and the store must be the recorded store.
                if(programParent.Identity!=before.InstallIdentity||currentProgram.Identity!=before.InstallIdentity||storeDir.Identity!=before.InstallStoreIdentity)

                    throw new IOException("Installation binding identity mismatch");

            }

            // The parent of the data path is pinned for the rest of the plan; a new recovery
            // records this identity as ParentIdentity.
            var parent=pins.Add(new DirectoryPin(Path.GetDirectoryName(before.DataPath)!));

            if(recovery is not null)

            {

                // Throws if the parent changed, or if the program receipt equals neither Before
                // nor, when present, After; the receipt equals After once recovery has rewritten
                // it.
                if(recovery.ParentIdentity!=parent.Identity||!SameBinding(before,recovery.Before)&&(recovery.After is null||!SameBinding(before,recovery.After)))

                    throw new IOException("Conflicting data recovery receipt preserved");

                if(recovery.After is not null)

                    ValidateDataRecoveryPair(recovery);

            }

            // An existing data directory is accepted only during a Prepared recovery, and only if
            // it still fits the slot rules.
            if(!DataDirectoryMissing(before.DataPath))

            {

                if(!prepared)

                    throw new IOException("Data recovery destination occupied");

                RequireDataRecoverySlot(before.DataPath,recovery!.After);

            }

            // An adoption record must be Completed and equal the binding the recovery started
            // from, or the current receipt when no recovery exists yet.
            if(File.Exists(Path.Combine(store,AdoptionRecord)))

            {

                using var adoptionPins=new OverlayPins();

                var adoption=PersistedFormat.ReadOwned<DataAdoption>(store,AdoptionRecord,adoptionPins);

                ValidateAdoption(adoption);

                if(adoption.Phase!="Completed"||!SameBinding(adoption.Binding,recovery?.Before??before))

                    throw new IOException("Incomplete adoption must be resolved before data recovery");

            }

            return before;

        }

        /// <summary>
        /// After may differ from Before only in DataIdentity and DataStoreIdentity; any other
        /// change is a conflict.
        /// </summary>
        static void ValidateDataRecoveryPair(MissingDataRecovery recovery)

        {

            var before=recovery.Before;

            var after=recovery.After;

            if(after.Schema!=2||after.DataProfile!="ops-personal-20261001-v3"||before.Schema!=after.Schema||before.DataProfile!=after.DataProfile||

                before.InstallationId!=after.InstallationId||before.DataPath!=after.DataPath||before.InstallPath!=after.InstallPath||

                before.InstallIdentity!=after.InstallIdentity||before.InstallStoreIdentity!=after.InstallStoreIdentity)

                throw new IOException("Conflicting data recovery receipt preserved");

        }

        /// <summary>
        /// The recreated data directory may hold nothing but the store. Without After, the store
        /// must be absent or empty. With After, the directory and store identities must match
        /// After, the store may hold only recognized entries, and any receipt must equal After.
        /// </summary>
        static void RequireDataRecoverySlot(string root,InstallationBinding? after)

        {

            using(var parent=new DirectoryPin(root))

                if(after is not null && parent.Identity!=after.DataIdentity)

                    throw new IOException("Data recovery directory changed");

            var store=Path.Combine(root,Folder);

            if(Directory.EnumerateFileSystemEntries(root).Any(p=>!string.Equals(p,store,StringComparison.OrdinalIgnoreCase)))

                throw new IOException("Data recovery destination occupied");

            if(File.Exists(store)) throw new IOException("Data recovery destination occupied");

            if(!Directory.Exists(store))

            {

                if(after is not null)

                    throw new IOException("Data recovery directory changed");

                return;

            }

            SafePaths.EnsureNoReparsePoints(store);

            if(after is null)

            {

                RequireEmptyOrAbsent(store);

                return;

            }

            using(var current=new DirectoryPin(store))

                if(current.Identity!=after.DataStoreIdentity)

                    throw new IOException("Data recovery directory changed");

            RequireStoreEntries(store,false);

            using var pins=new OverlayPins();

            var existing=ReadPinned(store,pins);

            if(existing is not null && !SameBinding(existing,after))

                throw new IOException("Conflicting data recovery receipt preserved");

        }

        /// <summary>
        /// Keeps a finished or abandoned record under a history name keyed by its operation id. An
        /// existing history file must be identical, so repeating the archive is harmless.
        /// </summary>
        static void ArchiveDataRecovery(string store,MissingDataRecovery recovery)

        {

            var history="data-recovery-"+recovery.Operation+".history";

            using(var pins=new OverlayPins())

            {

                if(File.Exists(Path.Combine(store,history)))

                {

                    var existing=PersistedFormat.ReadOwned<MissingDataRecovery>(store,history,pins);

                    if(Wire.Hash(Wire.Encode(existing))!=Wire.Hash(Wire.Encode(recovery)))

                        throw new IOException("Data recovery history changed");

                    return;

                }

            }

            new ProtectedLocalState(store).Write(history,recovery);

        }

        /// <summary>
        /// Rebuilds a missing data directory and rebinds it. It archives an old record, writes a
        /// Prepared record, creates the directory and store, records the new identities in After,
        /// writes the data receipt, rewrites the program receipt to After, retires any prior
        /// adoption, then marks Completed. Each step checks the record first, so a rerun after any
        /// checkpoint continues.
        /// </summary>
        public static void RecoverMissingData(string installRoot,Action<string>? checkpoint=null)

        {

            using var ancestors=NativeFiles.PinAncestors(installRoot,true);

            using var pin=new DirectoryPin(installRoot);

            using var gate=LocalOperationGate.ForIdentity("Global\\GALREDOR.InstallationBinding.",pin.Identity);

            using var pins=new OverlayPins();

            var before=MissingDataPlan(installRoot,pins,out var recovery);

            if(before is null) throw new IOException("No missing data recovery required");

            var store=Path.Combine(before.InstallPath,Folder);

            using(var parent=new DirectoryPin(Path.GetDirectoryName(before.DataPath)!))

            {

                // A Completed record, or one whose After identities refer to a data directory that
                // is gone again, is archived and a new recovery starts.
                if(recovery is not null &&(recovery.Phase=="Completed"||(recovery.After is not null&&DataDirectoryMissing(before.DataPath))))

                {

                    ArchiveDataRecovery(store,recovery);

                    recovery=null;

                }

                if(recovery is null)

                {

                    if(!DataDirectoryMissing(before.DataPath))

                        throw new IOException("Data recovery destination occupied");

                    // A new recovery gets a random operation id, the current binding as Before,
                    // and the parent identity; any adoption record is copied in so it can be
                    // retired later.
                    recovery=new MissingDataRecovery{Operation=Wire.RandomId(),Before=before,ParentIdentity=parent.Identity};

                    if(File.Exists(Path.Combine(store,AdoptionRecord)))

                    {

                        using var adoptionPins=new OverlayPins();

                        recovery.PreviousAdoption=PersistedFormat.ReadOwned<DataAdoption>(store,AdoptionRecord,adoptionPins);

                    }

                    new ProtectedLocalState(store).Write(DataRecoveryRecord,recovery);

                    checkpoint?.Invoke("DataRecoveryPrepared");

                }

                if(DataDirectoryMissing(before.DataPath))

                    Directory.CreateDirectory(before.DataPath);

                using var current=new DirectoryPin(before.DataPath);

                // Taken only after the directory exists, so the data lease covers the recreated
                // directory during the rebinding.
                using var store2=new ApplicationDataLease(before.DataPath);

                RequireDataRecoverySlot(before.DataPath,recovery.After);

                checkpoint?.Invoke("DataRecoveryDirectory");

                var newStore=Path.Combine(before.DataPath,Folder);

                using var newStoreAncestors=NativeFiles.PinOrCreateAncestors(newStore);

                using var directory=new DirectoryPin(newStore);

                if(recovery.After is null)

                {

                    // Encode and decode make a separate copy, so Before keeps the old identities
                    // while After gets the new directory and store identities.
                    var updated=Wire.Decode<InstallationBinding>(Wire.Encode(before));

                    updated.DataIdentity=current.Identity;

                    updated.DataStoreIdentity=directory.Identity;

                    recovery.After=updated;

                    new ProtectedLocalState(store).Write(DataRecoveryRecord,recovery);

                    checkpoint?.Invoke("DataRecoveryIdentities");

                }

                ValidateDataRecoveryPair(recovery);

                RequireDataRecoverySlot(before.DataPath,recovery.After);

                WriteOrVerifyReceipt(newStore,recovery.After);

                checkpoint?.Invoke("DataRecoveryDataBound");

                // The program receipt must still equal Before, or After when a previous run
                // already rewrote it.
                using(var receiptPins=new OverlayPins())

                {

                    var existing=ReadPinned(store,receiptPins);

                    if(existing is null || (!SameBinding(existing,recovery.Before)&&!SameBinding(existing,recovery.After)))

                        throw new IOException("Conflicting data recovery receipt preserved");

                }

                // The program receipt is rewritten only after the data receipt holds After, so
                // both sides agree once this step is done.
                new ProtectedLocalState(store).Write(Record,recovery.After);

                checkpoint?.Invoke("DataRecoveryProgramBound");

                RetireRecoveredAdoption(store,recovery);

                recovery.Phase="Completed";

                new ProtectedLocalState(store).Write(DataRecoveryRecord,recovery);

                checkpoint?.Invoke("DataRecoveryCompleted");

            }

        }

        /// <summary>
        /// Writes a history copy of the prior adoption, or checks that an existing copy is
        /// identical, then deletes the live adoption record only if it still equals that prior
        /// adoption.
        /// </summary>
        static void RetireRecoveredAdoption(string store,MissingDataRecovery recovery)

        {

            if(recovery.PreviousAdoption is null) return;

            var copy="data-recovery-"+recovery.Operation+".adoption.history";

            using(var existingPins=new OverlayPins())

            {

                if(File.Exists(Path.Combine(store,copy))&&

                    Wire.Hash(Wire.Encode(PersistedFormat.ReadOwned<DataAdoption>(store,copy,existingPins)))!=Wire.Hash(Wire.Encode(recovery.PreviousAdoption)))

                    throw new IOException("Prior adoption history changed");

                if(!File.Exists(Path.Combine(store,copy)))

                    new ProtectedLocalState(store).Write(copy,recovery.PreviousAdoption);

            }

            FileEvidence? expected=null;

            using(var existingPins=new OverlayPins())

            {

                if(File.Exists(Path.Combine(store,AdoptionRecord)))

                {

                    if(Wire.Hash(Wire.Encode(PersistedFormat.ReadOwned<DataAdoption>(store,AdoptionRecord,existingPins)))!=Wire.Hash(Wire.Encode(recovery.PreviousAdoption)))

                        throw new IOException("Prior adoption receipt changed");

                    expected=new LocalFileLedger(store).EvidenceFor(AdoptionRecord);

                }

            }

            if(expected is not null)

            {

                using var pin=new OwnedFilePin(Path.Combine(store,AdoptionRecord),expected);

                pin.Delete();

            }

        }

        /// <summary>
        /// Used by Open: a recovery record in the program store must be Completed with an After
        /// binding equal to the receipt.
        /// </summary>
        static void RequireDataRecoveryComplete(string installStore,InstallationBinding binding)

        {

            var recovery=ReadDataRecovery(installStore);

            if(recovery is not null &&(recovery.Phase!="Completed"||recovery.After is null||!SameBinding(recovery.After,binding)))

                throw new IOException("Data recovery must complete before startup");

        }



        /// <summary>
        /// Builds a text report, one key=value line per fact ending in CRLF, first for the program
        /// root and then for the data root.
        /// </summary>
        public static string DiagnoseSetupBinding(string installRoot,string dataRoot)

        {

            var result=new System.Text.StringBuilder("OPS binding diagnostic v2\r\n");

            DescribeSelected("Program",installRoot,result);

            DescribeSelected("Data",dataRoot,result);

            return result.ToString();

        }



        /// <summary>
        /// Reports, step by step, whether the root and its store are present, whether the receipt
        /// is readable and current, and whether identities match. The first missing piece ends the
        /// section, and any exception becomes one Error line.
        /// </summary>
        static void DescribeSelected(string role,string root,System.Text.StringBuilder result)

        {

            string prefix="Selected"+role;

            try

            {

                RequireDiagnosticLocalPath(root);

                result.Append(prefix+"Directory="+DiagnosticDirectory(root)+"\r\n");

                if(DiagnosticDirectory(root)!="Present") return;

                using var pins=new OverlayPins();

                pins.Add(NativeFiles.PinAncestors(root,true));

                var pin=pins.Add(new DirectoryPin(root));

                string store=Path.Combine(root,Folder);

                string storeState=DiagnosticDirectory(store);

                result.Append(prefix+"BindingStore="+storeState+"\r\n");

                if(storeState!="Present") return;

                pins.Add(NativeFiles.PinAncestors(store,true));

                var storePin=pins.Add(new DirectoryPin(store));

                var binding=ReadPinned(store,pins);

                result.Append(prefix+"Receipt="+(binding is null?"Absent":"OwnedAndReadable")+"\r\n");

                if(binding is null) return;

                result.Append(prefix+"ReceiptCurrentFormat="+(binding.Schema==2&&binding.DataProfile=="ops-personal-20261001-v3")+"\r\n");

                result.Append(prefix+"IdentityMatchesReceipt="+(pin.Identity==(role=="Program"?binding.InstallIdentity:binding.DataIdentity))+"\r\n");

                result.Append(prefix+"StoreIdentityMatchesReceipt="+(storePin.Identity==(role=="Program"?binding.InstallStoreIdentity:binding.DataStoreIdentity))+"\r\n");

                DescribeStored(prefix+"StoredProgram",binding.InstallPath,binding.InstallIdentity,result);

                DescribeStored(prefix+"StoredData",binding.DataPath,binding.DataIdentity,result);

            }

            catch(Exception error)

            {

                result.Append(prefix+"Error="+DiagnosticError(error)+"\r\n");

            }

        }



        /// <summary>
        /// Reports the state of a path stored in the receipt: whether it contains a tilde, the
        /// state of the directory and its parent, and, when present, whether its identity matches
        /// the receipt.
        /// </summary>
        static void DescribeStored(string prefix,string path,string identity,System.Text.StringBuilder result)

        {

            try

            {

                RequireDiagnosticLocalPath(path);

                result.Append(prefix+"ContainsTilde="+path.Contains('~')+"\r\n");

                string parent=Path.GetDirectoryName(path)!;

                string state=DiagnosticDirectory(path);

                result.Append(prefix+"Directory="+state+"\r\n");

                result.Append(prefix+"Parent="+DiagnosticDirectory(parent)+"\r\n");

                if(state=="Present")

                {

                    using var ancestors=NativeFiles.PinAncestors(path,true);

                    using var directory=new DirectoryPin(path);

                    result.Append(prefix+"IdentityMatchesReceipt="+(directory.Identity==identity)+"\r\n");

                }

            }

            catch(Exception error)

            {

                result.Append(prefix+"Error="+DiagnosticError(error)+"\r\n");

            }

        }



        /// <summary>
        /// Accepts only drive-letter paths such as "C:\x" on a drive that is not a network drive
        /// and without reparse points. Failures throw ArgumentException, which DiagnosticError
        /// reports as InvalidLocalPath.
        /// </summary>
        static void RequireDiagnosticLocalPath(string path)

        {

            if(string.IsNullOrEmpty(path)||path.Length<3||!char.IsLetter(path[0])||path[1]!=':'||path[2]!='\\')

                throw new ArgumentException();

            if(new DriveInfo(Path.GetPathRoot(path)!).DriveType==DriveType.Network)

                throw new ArgumentException();

            SafePaths.EnsureNoReparsePoints(path);

        }



        /// <summary>
        /// Returns "Linked" for a reparse point, "Present" for a directory,
        /// "FileInsteadOfDirectory" otherwise, or an error category.
        /// </summary>
        static string DiagnosticDirectory(string path)

        {

            try

            {

                RequireDiagnosticLocalPath(path);

                var attributes=File.GetAttributes(path);

                if((attributes&FileAttributes.ReparsePoint)!=0) return "Linked";

                return (attributes&FileAttributes.Directory)!=0?"Present":"FileInsteadOfDirectory";

            }

            catch(Exception error){return DiagnosticError(error);}

        }



        /// <summary>
        /// Maps exceptions to fixed categories, not to their messages: a Win32Exception with native
        /// code 5 becomes "Win32:5", and anything unmatched becomes its reason plus the HResult as
        /// eight uppercase hex digits.
        /// </summary>
        static string DiagnosticError(Exception error)

        {

            if(error is FileNotFoundException||error is DirectoryNotFoundException)

                return "Missing";

            if(error is UnauthorizedAccessException or SecurityException)

                return "AccessDenied";

            if(error is CryptographicException)

                return "PrivateReceiptUnreadable";

            if(error is ArgumentException or NotSupportedException)

                return "InvalidLocalPath";

            if(error is Win32Exception native)

                return "Win32:"+native.NativeErrorCode;

            return SetupFailureReport.Reason(error)+":0x"+error.HResult.ToString("X8",CultureInfo.InvariantCulture);

        }





        /// <summary>
        /// Passes when the root has no store or no receipt; a receipt present there must carry the
        /// expected installation id, and the root must equal expected.InstallPath when compared
        /// without regard to case.
        /// </summary>
        internal static void RequireCompatibleRecoverySelection(string installRoot,InstallationBinding expected)

        {

            var store=Path.Combine(installRoot,Folder);

            if(!Directory.Exists(store))

                return;

            using(var pins=new OverlayPins())

            {

                pins.Add(NativeFiles.PinAncestors(store,true));

                var existing=ReadPinned(store,pins);

                if(existing is not null &&(!string.Equals(installRoot,expected.InstallPath,StringComparison.OrdinalIgnoreCase)||existing.InstallationId!=expected.InstallationId))

                    throw new IOException("Conflicting installation binding receipts");

            }

        }

        /// <summary>
        /// Read-only check under a data lease; returns the binding whose program directory needs
        /// recovery, or null when none is needed.
        /// </summary>
        public static InstallationBinding? InspectMissingProgram(string dataRoot)

        {

            SafePaths.EnsureNoReparsePoints(dataRoot);

            if(!Directory.Exists(dataRoot)) return null;

            using var ancestors=NativeFiles.PinAncestors(dataRoot,true);

            using var lease=new ApplicationDataLease(dataRoot);

            using var pins=new OverlayPins();

            return MissingProgramPlan(dataRoot,pins,out _);

        }

        /// <summary>
        /// Same rules as ReadDataRecovery, except that there is no prior adoption to check.
        /// </summary>
        static MissingProgramRecovery? ReadProgramRecovery(string store)

        {

            using var pins=new OverlayPins();

            if(!File.Exists(Path.Combine(store,ProgramRecoveryRecord))) return null;

            var record=PersistedFormat.ReadOwned<MissingProgramRecovery>(store,ProgramRecoveryRecord,pins);

            if(record.Schema!=1 ||(record.Phase!="Prepared"&&record.Phase!="Completed")||record.Before is null ||(record.Phase=="Completed"&&record.After is null))

                throw new IOException("Unknown program recovery record");

            AdministrationRules.Hash(record.Operation);

            return record;

        }

        static bool ProgramDirectoryMissing(string path)

        {

            SafePaths.EnsureNoReparsePoints(path);

            try

            {

                if((File.GetAttributes(path)&FileAttributes.Directory)==0)

                    throw new IOException("Program recovery destination occupied");

                return false;

            }

            catch(FileNotFoundException)

            {return true;}

            catch(DirectoryNotFoundException)

            {return true;}

        }

        /// <summary>
        /// Mirror of MissingDataPlan from the data side. It returns null when there is no store, no
        /// data receipt, or an existing program directory without a Prepared record. Otherwise it
        /// checks the format, confirms that dataRoot is the recorded data directory, pins the
        /// program path's parent and checks any recovery record.
        /// </summary>
        static InstallationBinding? MissingProgramPlan(string dataRoot,OverlayPins pins,out MissingProgramRecovery? recovery)

        {

            recovery=null;

            var store=Path.Combine(dataRoot,Folder);

            if(!Directory.Exists(store)) return null;

            pins.Add(NativeFiles.PinAncestors(store,true));

            InstallationBinding? intended;

            using(var existingPins=new OverlayPins())

                intended=ReadPinned(store,existingPins);

            if(intended is null) return null;

            recovery=ReadProgramRecovery(store);

            bool prepared=recovery?.Phase=="Prepared";

            if(!prepared && !ProgramDirectoryMissing(intended.InstallPath))

                return null;

            if(intended.Schema!=2||intended.DataProfile!="ops-personal-20261001-v3")

                throw new IOException("Personal data format requires an explicit verified migration");

            AdministrationRules.Hash(intended.InstallationId);

            InstallationSetupInspection.PinSeparatePaths(intended.InstallPath,intended.DataPath,pins);

            using(var dataParent=new DirectoryPin(dataRoot))

            using(var currentData=new DirectoryPin(intended.DataPath))

            using(var storeDir=new DirectoryPin(store))

            {

                if(dataParent.Identity!=intended.DataIdentity||currentData.Identity!=intended.DataIdentity||storeDir.Identity!=intended.DataStoreIdentity)

                    throw new IOException("Installation binding identity mismatch");

            }

            var programParent=pins.Add(new DirectoryPin(Path.GetDirectoryName(intended.InstallPath)!));

            if(recovery is not null)

            {

                if(recovery.ParentIdentity!=programParent.Identity||!SameBinding(intended,recovery.Before)&&(recovery.After is null||!SameBinding(intended,recovery.After)))

                    throw new IOException("Conflicting program recovery receipt preserved");

                if(recovery.After is not null)

                    ValidateRecoveryPair(recovery);

            }

            if(!ProgramDirectoryMissing(intended.InstallPath))

            {

                if(!prepared)

                    throw new IOException("Program recovery destination occupied");

                RequireRecoverySlot(intended.InstallPath,recovery!.After);

            }

            // Called after every identity check, so the plan is returned only once this check for
            // pending content work passes.
            ContentManagement.RequireNoPendingForApplicationChange(intended.DataPath);

            return intended;

        }

        /// <summary>
        /// After may differ from Before only in InstallIdentity and InstallStoreIdentity.
        /// </summary>
        static void ValidateRecoveryPair(MissingProgramRecovery recovery)

        {

            var before=recovery.Before; var after=recovery.After;

            if(after.Schema!=2||after.DataProfile!="ops-personal-20261001-v3"||before.Schema!=after.Schema||before.DataProfile!=after.DataProfile||

                before.InstallationId!=after.InstallationId||before.InstallPath!=after.InstallPath||before.DataPath!=after.DataPath||

                before.DataIdentity!=after.DataIdentity||before.DataStoreIdentity!=after.DataStoreIdentity)

                throw new IOException("Conflicting program recovery receipt preserved");

        }

        /// <summary>
        /// The same slot rules as RequireDataRecoverySlot, applied to the recreated program
        /// directory and its store.
        /// </summary>
        static void RequireRecoverySlot(string root,InstallationBinding? after)

        {

            using(var parent=new DirectoryPin(root))

                if(after is not null && parent.Identity!=after.InstallIdentity)

                    throw new IOException("Program recovery directory changed");

            var store=Path.Combine(root,Folder);

            if(Directory.EnumerateFileSystemEntries(root).Any(p=>!string.Equals(p,store,StringComparison.OrdinalIgnoreCase)))

                throw new IOException("Program recovery destination occupied");

            if(File.Exists(store)) throw new IOException("Program recovery destination occupied");

            if(!Directory.Exists(store))

            {

                if(after is not null)

                    throw new IOException("Program recovery directory changed");

                return;

            }

            SafePaths.EnsureNoReparsePoints(store);

            if(after is null)

            {

                RequireEmptyOrAbsent(store);

                return;

            }

            using(var current=new DirectoryPin(store))

                if(current.Identity!=after.InstallStoreIdentity)

                    throw new IOException("Program recovery directory changed");

            RequireStoreEntries(store,false);

            using var pins=new OverlayPins();

            var existing=ReadPinned(store,pins);

            if(existing is not null && !SameBinding(existing,after))

                throw new IOException("Conflicting program recovery receipt preserved");

        }

        /// <summary>
        /// Archives a program recovery record under its operation id; an existing history file must
        /// be identical.
        /// </summary>
        static void ArchiveProgramRecovery(string store,MissingProgramRecovery recovery)

        {

            var history="program-recovery-"+recovery.Operation+".history";

            using(var pins=new OverlayPins())

            {

                if(File.Exists(Path.Combine(store,history)))

                {

                    var existing=PersistedFormat.ReadOwned<MissingProgramRecovery>(store,history,pins);

                    if(Wire.Hash(Wire.Encode(existing))!=Wire.Hash(Wire.Encode(recovery)))

                        throw new IOException("Program recovery history changed");

                    return;

                }

            }

            new ProtectedLocalState(store).Write(history,recovery);

        }

        /// <summary>
        /// Rebuilds a missing program directory and rebinds it, using the same phases as
        /// RecoverMissingData with the roles swapped: the record lives in the data store, the
        /// program receipt is written first, and the data receipt is rewritten to After afterwards.
        /// </summary>
        public static void RecoverMissingProgram(string dataRoot,Action<string>? checkpoint=null)

        {

            using var ancestors=NativeFiles.PinAncestors(dataRoot,true);

            using var lease=new ApplicationDataLease(dataRoot);

            using var pins=new OverlayPins();

            var before=MissingProgramPlan(dataRoot,pins,out var recovery);

            if(before is null) throw new IOException("No missing program recovery required");

            var store=Path.Combine(before.DataPath,Folder);

            using(var parent=new DirectoryPin(Path.GetDirectoryName(before.InstallPath)!))

            {

                if(recovery is not null &&(recovery.Phase=="Completed"||(recovery.After is not null&&ProgramDirectoryMissing(before.InstallPath))))

                {

                    ArchiveProgramRecovery(store,recovery);

                    recovery=null;

                }

                if(recovery is null)

                {

                    if(!ProgramDirectoryMissing(before.InstallPath))

                        throw new IOException("Program recovery destination occupied");

                    recovery=new MissingProgramRecovery{Operation=Wire.RandomId(),Before=before,ParentIdentity=parent.Identity};

                    new ProtectedLocalState(store).Write(ProgramRecoveryRecord,recovery);

                    checkpoint?.Invoke("ProgramRecoveryPrepared");

                }

                if(ProgramDirectoryMissing(before.InstallPath))

                    Directory.CreateDirectory(before.InstallPath);

                using var current=new DirectoryPin(before.InstallPath);

                // The gate is keyed by the identity of the recreated directory, which exists only
                // after the step above, so it is taken here instead of at the start.
                using var operation=LocalOperationGate.ForIdentity("Global\\GALREDOR.InstallationBinding.",current.Identity);

                RequireRecoverySlot(before.InstallPath,recovery.After);

                checkpoint?.Invoke("ProgramRecoveryDirectory");

                var newStore=Path.Combine(before.InstallPath,Folder);

                using var newStoreAncestors=NativeFiles.PinOrCreateAncestors(newStore);

                using var directory=new DirectoryPin(newStore);

                if(recovery.After is null)

                {

                    var updated=Wire.Decode<InstallationBinding>(Wire.Encode(before));

                    updated.InstallIdentity=current.Identity;

                    updated.InstallStoreIdentity=directory.Identity;

                    recovery.After=updated;

                    new ProtectedLocalState(store).Write(ProgramRecoveryRecord,recovery);

                    checkpoint?.Invoke("ProgramRecoveryIdentities");

                }

                ValidateRecoveryPair(recovery);

                RequireRecoverySlot(before.InstallPath,recovery.After);

                WriteOrVerifyReceipt(newStore,recovery.After);

                checkpoint?.Invoke("ProgramRecoveryProgramBound");

                using(var receiptPins=new OverlayPins())

                {

                    var existing=ReadPinned(store,receiptPins);

                    if(existing is null || (!SameBinding(existing,recovery.Before)&&!SameBinding(existing,recovery.After)))

                        throw new IOException("Conflicting program recovery receipt preserved");

                }

                // The data receipt is rewritten only after the new program receipt holds After, so
                // both sides agree once this step is done.
                new ProtectedLocalState(store).Write(Record,recovery.After);

                checkpoint?.Invoke("ProgramRecoveryDataBound");

                recovery.Phase="Completed";

                new ProtectedLocalState(store).Write(ProgramRecoveryRecord,recovery);

                checkpoint?.Invoke("ProgramRecoveryCompleted");

            }

        }

        /// <summary>
        /// Used by Open: a recovery record in the data store must be Completed with an After
        /// binding equal to the receipt.
        /// </summary>
        static void RequireProgramRecoveryComplete(string dataStore,InstallationBinding binding)

        {

            var recovery=ReadProgramRecovery(dataStore);

            if(recovery is not null &&(recovery.Phase!="Completed"||recovery.After is null||!SameBinding(recovery.After,binding)))

                throw new IOException("Program recovery must complete before startup");

        }

    }
