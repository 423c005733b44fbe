/*
 * Reads S.M.A.R.T. health data and drive identity from a physical disk through DeviceIoControl on
 * Windows, and decodes the returned pages. Read dispatches on the bus type. NVMe disks get one
 * storage-property query for the health log and one for the identify data. Other disks go through
 * ReadAta, where TryAta tries up to three transports in a fixed order (ATA pass-through, ATA
 * commands wrapped in SCSI, the SMART receive interface) and keeps the first usable page. The
 * method that delivered the data page is reused for the threshold page. Static parsers turn the
 * 512-byte pages into attributes, identity, error count, self-test summary, score and temperature,
 * and little-endian helpers build the native request structures.
 */
using System;
using System.Text;
using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DiskCloner
{
    // Lecture S.M.A.R.T. native, sans smartctl ni WMI, ni bibliotheque tierce.
    // SATA et disques externes USB : commande ATA SMART READ DATA (0xB0,
    // feature 0xD0, signature LBA 4F/C2) envoyee par l'une des trois methodes.
    // NVMe : interrogation du journal de sante (log page 02h) via
    // IOCTL_STORAGE_QUERY_PROPERTY.
    public static class SmartRaw
    {
        /// <summary>
        /// Control codes handed to DeviceIoControl. The ATA pass-through code is used by
        /// SendAtaCommand, the storage-query code by both NVMe reads, the SMART receive code by
        /// SendViaDfp, and the direct SCSI code by SendAtaCommandViaScsi.
        /// </summary>
        private const uint IOCTL_ATA_PASS_THROUGH = 0x0004D02C;
        private const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400;
        private const uint IOCTL_SMART_RCV_DRIVE_DATA = 0x0007C088;
        private const uint IOCTL_SCSI_PASS_THROUGH_DIRECT = 0x0004D014;

        /// <summary>
        /// SetLastError = true lets each caller read the failing call's code with
        /// Marshal.GetLastWin32Error right after a false return; without it the code reported could
        /// belong to some other call.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(
            SafeFileHandle hDevice, uint ioControlCode,
            byte[] lpInBuffer, uint nInBufferSize,
            byte[] lpOutBuffer, uint nOutBufferSize,
            out uint lpBytesReturned, IntPtr lpOverlapped);

        // Lit l'etat S.M.A.R.T. du disque physique cible.
        public static SmartRawInfo Read(uint diskNumber, ushort busType)
        {
            // Used only if the dispatch below throws. The normal paths build and return their own
            // objects, so a caught exception yields an object carrying only Note.
            SmartRawInfo info = new SmartRawInfo();
            try
            {
                // Bus type 17 takes the NVMe health-log query. Every other value, including 7 for
                // USB, takes the ATA path, where busType only changes the failure message.
                if (busType == 17) // BusTypeNvme
                    return ReadNvme(diskNumber);
                return ReadAta(diskNumber, busType);
            }
            catch (Exception ex)
            {
                // Any exception reaches this point, for example one raised while opening the
                // drive, and is reported as text instead of propagating to the caller.
                info.Note = "Lecture S.M.A.R.T. impossible : " + ex.Message;
                return info;
            }
        }

        // Trois methodes dans cet ordre :
        //   1. ATA direct (IOCTL_ATA_PASS_THROUGH) ;
        //   2. SCSI/SAT, qui passe quand le disque est derriere un boitier USB
        //      (BusType=7) ;
        //   3. interface SMART conventionnelle de Windows (SMART_RCV_DRIVE_DATA).
        // On prend la premiere reponse exploitable avec somme de controle
        // valide, sinon la premiere reponse exploitable.
        private static SmartRawInfo ReadAta(uint diskNumber, ushort busType)
        {
            // Supported stays false until attributes are decoded. The early failure return
            // therefore hands back an object holding only Note, plus Identity if IDENTIFY
            // succeeded.
            SmartRawInfo info = new SmartRawInfo();
            info.IsNvme = false;
            // One handle serves every command sent below and is disposed on every return path,
            // including the early one.
            using (SafeFileHandle h = NativeMethods.OpenRaw(@"\\.\PhysicalDrive" + diskNumber, true, true))
            {
                // 0. Identite du disque (IDENTIFY DEVICE) : type, modele, taille.
                byte[] identityPage;
                int identityMethod;
                string identityError;
                bool identityClean;
                // IDENTIFY DEVICE (0xEC) may use all three methods. The quality function returns 2
                // only for a page ParseIdentify accepts, so there is no fallback, and a failure
                // leaves Identity unset without stopping the S.M.A.R.T. read. The accepted page is
                // parsed a second time to store the result.
                if (TryAta(h, diskNumber, 0xEC, 0, 0, 0, 0, d => ParseIdentify(d) != null ? 2 : 0, 2,
                           out identityPage, out identityMethod, out identityError, out identityClean))
                    info.Identity = ParseIdentify(identityPage);

                byte[] dataPage;
                int method;
                string error;
                bool clean;
                // Page de donnees S.M.A.R.T., puis page de seuils pour la meme methode.
                bool ok = TryAta(h, diskNumber, 0xB0, 0xD0, 0, 0x4F, 0xC2,
                    d =>
                    {
                        // Grades a data page. It scores 0 when no nonzero attribute ID decodes, so
                        // the next method is tried. It scores 2 when the 512-byte checksum also
                        // holds, and 1 otherwise, so a page with attributes but a bad checksum is
                        // kept only as a fallback.
                        if (ParseAttributes(d, null).Count == 0) return 0;
                        return ChecksumValid(d) ? 2 : 1;
                    }, 2, out dataPage, out method, out error, out clean);
                // Reached only when no method returned a page with at least one attribute. The
                // error text built by TryAta then lists each method's reason, separated by " / ".
                if (!ok)
                {
                    info.Note = "Lecture S.M.A.R.T. impossible par les trois méthodes essayées (ATA direct, SCSI/SAT, interface SMART Windows)" +
                        (busType == 7 // BusTypeUsb
                            ? " — fréquent avec certains boîtiers/adaptateurs USB, qui ne relaient aucune commande S.M.A.R.T."
                            : "") +
                        (string.IsNullOrEmpty(error) ? "." : " : " + error);
                    return info;
                }
                // clean is true only when the accepted page had quality 2, that is, a valid
                // checksum.
                info.ChecksumOk = clean;
                byte[] thresholdPage;
                string thresholdError;
                // The threshold page (feature 0xD1) is requested only through the method that
                // delivered the data page. Its return value is ignored: on failure each sender
                // leaves thresholdPage null, and ParseAttributes then gives no attribute a
                // threshold.
                SendByMethod(h, method, diskNumber, 0xB0, 0xD1, 0, 0x4F, 0xC2, out thresholdPage, out thresholdError);

                // Decoded again here, now with thresholds. The decode inside the quality check
                // only counted entries.
                info.Attributes = ParseAttributes(dataPage, thresholdPage);
                // The quality check already required at least one attribute, and thresholds do not
                // change which entries are kept, so this is true on this path.
                info.Supported = info.Attributes.Count > 0;
                info.Method = MethodName(method);
                info.Note = "Lu via : " + info.Method + (clean ? "." : " (somme de contrôle invalide).");
                // Journal d'erreurs (page 0x01, SMART READ LOG) et journal des
                // auto-tests (page 0x06). Un disque qui refuse ces pages garde
                // simplement ces champs vides.
                try
                {
                    byte[] logPage;
                    int logMethod;
                    string logError;
                    bool logClean;
                    // Reads the error log with SMART READ LOG (feature 0xD5), passing the log page
                    // number as LBA low. maxMethod 1 limits it to ATA direct and SCSI/SAT. Its
                    // quality function allows no fallback, so only a page with a valid checksum
                    // sets ErrorLogCount.
                    if (TryAta(h, diskNumber, 0xB0, 0xD5, 1, 0x4F, 0xC2,
                               d => ChecksumValid(d) ? 2 : 0, 1, out logPage, out logMethod, out logError, out logClean))
                        info.ErrorLogCount = ParseErrorLogCount(logPage);
                    // Requests the self-test log, page 6, the same way. The out variables are
                    // reused because the values from the error-log read are no longer needed.
                    if (TryAta(h, diskNumber, 0xB0, 0xD5, 6, 0x4F, 0xC2,
                               d => ChecksumValid(d) ? 2 : 0, 1, out logPage, out logMethod, out logError, out logClean))
                        info.SelfTest = ParseSelfTestLog(logPage);
                }
                catch { }
                return info;
            }
        }

        // Libelle francais de la methode, pour l'affichage diagnostic.
        private static string MethodName(int method)
        {
            // The indices match the loop order in TryAta and the branches of SendByMethod: 0 is
            // ATA direct, 1 is SCSI/SAT, and any other value is the Windows SMART interface.
            if (method == 1) return "SCSI/SAT (via boîtier USB)";
            if (method == 0) return "ATA direct";
            return "interface SMART de Windows";
        }

        // Envoie une commande ATA par la methode indexee (voir TryAta).
        private static bool SendByMethod(SafeFileHandle h, int method, uint diskNumber, byte command,
            byte features, byte lbaLow, byte lbaMid, byte lbaHigh, out byte[] data, out string error)
        {
            // Any method value other than 0 or 1 falls through to SendViaDfp, which is how
            // TryAta's third attempt (m = 2) reaches the SMART receive path.
            if (method == 0)
                return SendAtaCommand(h, command, features, lbaLow, lbaMid, lbaHigh, out data, out error);
            if (method == 1)
                return SendAtaCommandViaScsi(h, command, features, lbaLow, lbaMid, lbaHigh, out data, out error);
            return SendViaDfp(h, diskNumber, command, features, lbaLow, lbaMid, lbaHigh, out data, out error);
        }

        // Essaie ATA direct, puis SCSI/SAT, puis SMART_RCV_DRIVE_DATA, dans cet
        // ordre (jusqu'a maxMethod), et s'arrete au premier resultat dont la
        // qualite atteint 2. Le premier resultat de qualite 1 sert de repli
        // si aucune methode n'atteint 2.
        private static bool TryAta(SafeFileHandle h, uint diskNumber, byte command, byte features,
            byte lbaLow, byte lbaMid, byte lbaHigh, Func<byte[], int> quality, int maxMethod,
            out byte[] data, out int method, out string error, out bool clean)
        {
            // The outputs are reset first, so a false return leaves data null, method -1 and clean
            // false, with error holding the accumulated reasons.
            data = null;
            method = -1;
            error = "";
            clean = false;
            byte[] fallback = null;
            int fallbackMethod = -1;
            // Example with maxMethod 2: ATA direct fails, SCSI/SAT returns a page of quality 1,
            // and the SMART interface returns quality 0. The loop ends with the SCSI page as
            // fallback, so the call returns true with method 1 and clean false.
            for (int m = 0; m <= maxMethod; m++)
            {
                byte[] d;
                string e;
                bool ok = false;
                // A sender's exception becomes an error message, so one failing transport does not
                // prevent trying the next.
                try { ok = SendByMethod(h, m, diskNumber, command, features, lbaLow, lbaMid, lbaHigh, out d, out e); }
                catch (Exception ex) { d = null; e = ex.Message; }
                if (ok && d != null)
                {
                    int q = quality(d);
                    if (q == 2)
                    {
                        data = d;
                        method = m;
                        clean = true;
                        return true;
                    }
                    // Only the first quality-1 page is kept; later ones from other methods are
                    // discarded.
                    if (q == 1 && fallback == null)
                    {
                        fallback = d;
                        fallbackMethod = m;
                    }
                }
                string shortName = m == 1 ? "SCSI/SAT" : m == 0 ? "ATA direct" : "SMART Windows";
                // A message is appended for every method that did not reach quality 2, including
                // those that answered with a rejected page. The error text can therefore be
                // non-empty even when a fallback page is returned.
                error += (error.Length > 0 ? " / " : "") + shortName + " : " + (ok ? "réponse vide ou inexploitable" : e);
            }
            if (fallback != null)
            {
                data = fallback;
                method = fallbackMethod;
                clean = false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The low byte of the sum of all 512 bytes must be zero. Example: if bytes 0 to 510 add up
        /// to 0x1F3, byte 511 must be 0x0D to reach 0x200. Null or shorter input counts as invalid,
        /// and bytes beyond 512 are ignored.
        /// </summary>
        public static bool ChecksumValid(byte[] page)
        {
            if (page == null || page.Length < 512) return false;
            int sum = 0;
            for (int i = 0; i < 512; i++) sum += page[i];
            return (sum & 0xFF) == 0;
        }

        // Page 0x01, offset 452-453 : nombre d'erreurs ATA consignees par le
        // disque.
        public static int ParseErrorLogCount(byte[] page)
        {
            // Two bytes, little-endian: 0x05 at 452 and 0x01 at 453 give 261. Null or short input
            // reads as zero errors.
            if (page == null || page.Length < 512) return 0;
            return page[452] | (page[453] << 8);
        }

        // Page 0x06, offset 508 : index du dernier test. Chaque tranche de 24
        // octets a partir de l'offset 2 porte un test : son resultat dans les
        // quatre bits de poids fort de l'octet 1 de la tranche (3-8 = echec),
        // les heures de vie aux offsets 2-3 et, en cas d'echec, le premier LBA
        // en echec aux offsets 5-8 de la tranche. 0x0F = test non termine.
        public static SelfTestSummary ParseSelfTestLog(byte[] page)
        {
            // The default summary is returned when the page is missing or too short, or when its
            // index byte is outside 1-21.
            SelfTestSummary s = new SelfTestSummary();
            if (page == null || page.Length < 512) return s;
            int latest = page[508];
            if (latest < 1 || latest > 21) return s; // aucun test ou index reserve
            // The index is 1-based. The 21 slots of 24 bytes start at offset 2 and end at 506,
            // before the index byte at 508.
            int newestSlot = latest - 1;
            bool first = true;
            for (int i = 0; i < 21; i++)
            {
                // Walks back from the newest slot with wraparound. With index 1 the order is slot
                // 0, then 20, 19 and so on down to 1, so each of the 21 slots is visited once,
                // newest first.
                int slot = (newestSlot - i + 21) % 21;
                int off = 2 + slot * 24;
                byte type = page[off];
                byte status = page[off + 1];
                int life = page[off + 2] | (page[off + 3] << 8);
                // The lifetime hours serve only to recognise an all-zero, never-written slot; they
                // are not stored in the summary.
                if (type == 0 && status == 0 && life == 0) continue; // emplacement vierge
                int result = status >> 4;
                // An entry with upper nibble 15 is skipped entirely, so it counts neither in Total
                // nor as the latest test.
                if (result == 15) continue; // test interrompu avant le resultat
                s.Total++;
                // Result codes 3 through 8 count as failures; other results are counted in Total
                // but not in Failed.
                bool failed = result >= 3 && result <= 8;
                if (failed) s.Failed++;
                // first is cleared after the first counted entry, so LatestFailed and FailingLba
                // describe the newest test that has a result, which may not be the newest slot.
                if (first)
                {
                    // Le plus recent : le seul qui compte vraiment.
                    s.LatestFailed = failed;
                    // Four bytes, little-endian, at offsets 5-8 of the slot. This is read only
                    // when the latest test failed, and otherwise keeps its default.
                    if (failed) s.FailingLba = (uint)page[off + 5] | ((uint)page[off + 6] << 8)
                        | ((uint)page[off + 7] << 16) | ((uint)page[off + 8] << 24);
                    first = false;
                }
            }
            return s;
        }

        // Envoi d'une commande ATA par l'interface SMART de Windows
        // (SMART_RCV_DRIVE_DATA) : SENDCMDINPARAMS en entree,
        // SENDCMDOUTPARAMS (16 octets d'entete + 512 octets) en sortie.
        private static bool SendViaDfp(SafeFileHandle h, uint diskNumber, byte command, byte features,
            byte lbaLow, byte lbaMid, byte lbaHigh, out byte[] dataOut, out string error)
        {
            dataOut = null;
            error = "";
            // SENDCMDINPARAMS : cBufferSize, IDEREGS (8 octets), bDriveNumber.
            byte[] inp = new byte[33];
            // The 33-byte input is the 32-byte SENDCMDINPARAMS header plus a one-byte buffer
            // placeholder. Only the size, register and drive-number bytes are written; the rest
            // stays zero.
            WriteU32(inp, 0, 512);                  // cBufferSize
            inp[4] = features;                      // IDEREGS.bFeaturesReg
            inp[5] = 1;                             // bSectorCountReg
            // Callers passing LBA low 0 (IDENTIFY, S.M.A.R.T. data and thresholds) get 1 in the
            // sector number register; nonzero values pass through unchanged.
            inp[6] = lbaLow == 0 ? (byte)1 : lbaLow; // bSectorNumberReg
            inp[7] = lbaMid;                        // bCylLowReg
            inp[8] = lbaHigh;                       // bCylHighReg
            // Device/head register: 0xA0 with bit 4 taken from the low bit of the disk number.
            // Disk 0 gives 0xA0, disk 1 gives 0xB0, and disk 2 gives 0xA0 again.
            inp[9] = (byte)(0xA0 | (diskNumber & 1) << 4); // bDriveHeadReg
            inp[10] = command;                      // bCommandReg
            inp[12] = (byte)diskNumber;             // bDriveNumber

            // SENDCMDOUTPARAMS starts with a 16-byte header (cBufferSize plus the 12-byte
            // DRIVERSTATUS), followed by the 512 data bytes.
            byte[] outb = new byte[16 + 512];
            uint ret;
            if (!DeviceIoControl(h, IOCTL_SMART_RCV_DRIVE_DATA, inp, (uint)inp.Length,
                outb, (uint)outb.Length, out ret, IntPtr.Zero))
            {
                int err = Marshal.GetLastWin32Error();
                // The failure text combines the system message with the numeric Win32 code, the
                // same format used by the other two senders.
                error = new Win32Exception(err).Message + " (code " + err + ")";
                return false;
            }
            // SENDCMDOUTPARAMS : DriverStatus.bDriverError a l'offset 4.
            if (outb[16 - 12] != 0)
            {
                error = "erreur pilote " + outb[16 - 12];
                return false;
            }
            // A fresh 512-byte array is returned only after both the call and the driver status
            // succeed, so callers never see header bytes.
            dataOut = new byte[512];
            Array.Copy(outb, 16, dataOut, 0, 512);
            return true;
        }

        // Decode la page de donnees (0xD0) : entrees de 12 octets a partir de
        // l'offset 2 (ID, drapeaux, valeur courante, pire valeur, brut sur 6
        // octets). Si fournie, la page de seuils (0xD1) donne le seuil de
        // chaque ID. Les entrees d'ID 0 sont ignorees.
        public static List<SmartAttribute> ParseAttributes(byte[] dataPage, byte[] thresholdPage)
        {
            List<SmartAttribute> list = new List<SmartAttribute>();
            Dictionary<byte, byte> thresholds = new Dictionary<byte, byte>();
            if (thresholdPage != null)
            {
                const int count = 362;
                for (int i = 2; i + 1 < count; i += 2)
                {
                    byte id = thresholdPage[i];
                    if (id == 0) continue;
                    thresholds[id] = thresholdPage[i + 1];
                }
            }

            // 362 / 12 is 30, so thirty 12-byte entries are read, covering offsets 2 through 361
            // of the data page.
            const int max = 362 / 12;
            for (int i = 0; i < max; i++)
            {
                int b = 2 + i * 12;
                byte id = dataPage[b];
                // An entry with ID 0 is an unused slot and is skipped, so the list can hold fewer
                // than 30 attributes.
                if (id == 0) continue;
                ushort flags = (ushort)(dataPage[b + 1] | (dataPage[b + 2] << 8));
                SmartAttribute a = new SmartAttribute();
                a.Id = id;
                a.Name = SmartAttributeName(id);
                // Current and Worst are the normalized values at entry offsets 3 and 4; the raw
                // counter follows at offset 5.
                a.Current = dataPage[b + 3];
                a.Worst = dataPage[b + 4];
                // Bit 0 of the little-endian flag word marks a pre-failure attribute; no other
                // flag bit is kept.
                a.PreFailure = (flags & 0x0001) != 0;
                a.RawValue = ReadRaw6(dataPage, b + 5);
                byte threshold;
                // With no threshold entry for this ID, HasThreshold stays false and Failed and
                // WasFailed keep their defaults.
                if (thresholds.TryGetValue(id, out threshold))
                {
                    a.HasThreshold = true;
                    a.Threshold = threshold;
                    // A threshold of 0 never marks failure. Example: threshold 36 and current 36
                    // sets Failed. Worst 30 with current 100 sets only WasFailed: the value fell
                    // to the threshold at some point but is above it now.
                    a.Failed = threshold > 0 && a.Current <= threshold;
                    a.WasFailed = threshold > 0 && a.Worst <= threshold;
                }
                list.Add(a);
            }
            return list;
        }

        // Score 0-100 : valeur courante la plus basse parmi les attributs
        // critiques munis d'un seuil, sinon parmi tous les attributs munis
        // d'un seuil.
        public static int? EstimateScoreFromAttributes(List<SmartAttribute> attrs)
        {
            // null is also returned further down when no attribute carries a threshold, so callers
            // must handle a missing score.
            if (attrs == null || attrs.Count == 0) return null;

            int? worstCritical = null;
            int? worstAny = null;
            foreach (SmartAttribute a in attrs)
            {
                if (!a.HasThreshold) continue;
                if (worstAny == null || a.Current < worstAny) worstAny = a.Current;
                bool critical = false;
                // Linear check against the seven critical IDs in CriticalAttributeIds.
                foreach (byte id in CriticalAttributeIds)
                    if (a.Id == id) critical = true;
                if (critical)
                    if (worstCritical == null || a.Current < worstCritical) worstCritical = a.Current;
            }
            // Example: 0x05 at 100 and 0x09 at 98, both with thresholds. worstCritical is 100 and
            // worstAny is 98, so the score is 100 because critical attributes take priority. A
            // current value of 200 would be clamped to 100.
            int? raw = worstCritical ?? worstAny;
            if (raw == null) return null;
            return Math.Max(0, Math.Min(100, raw.Value));
        }

        // Identifiants d'attributs dont la degradation signale une usure
        // du support.
        private static readonly byte[] CriticalAttributeIds = new byte[]
        {
            0x05, // Reallocated Sectors Count
            0xC4, // Reallocation Event Count
            0xC5, // Current Pending Sector Count
            0xC6, // (Offline) Uncorrectable Sector Count
            0xC7, // UltraDMA CRC Error Count
            0xBB, // Reported Uncorrectable Errors
            0xB8, // End-to-End Error
        };

        // Attribut 194 (0xC2) en priorite, sinon 190 (0xBE) : temperature en
        // degres C dans le premier octet du brut. Les valeurs hors de 1-110
        // sont rejetees.
        public static double? EstimateTemperatureFromAttributes(List<SmartAttribute> attrs)
        {
            // An empty list finds no match and returns null at the next check.
            if (attrs == null) return null;
            SmartAttribute found = null;
            foreach (SmartAttribute a in attrs)
            {
                // 0xC2 wins wherever it appears and ends the scan. 0xBE is taken only while
                // nothing else has been found, and a later 0xC2 still replaces it.
                if (a.Id == 0xC2)
                {
                    found = a;
                    break;
                }
                if (a.Id == 0xBE && found == null) found = a;
            }
            if (found == null) return null;
            // Only the low byte of the raw value is used: raw 0x00000F00002A gives 0x2A, 42 °C.
            // Zero and values above 110 return null instead of a reading.
            int celsius = (int)(found.RawValue & 0xFF);
            if (celsius <= 0 || celsius > 110) return null;
            return celsius;
        }

        // Valeur brute sur 6 octets, petit-boutiste.
        private static ulong ReadRaw6(byte[] buf, int off)
        {
            // Built from the highest byte down: bytes 01 02 00 00 00 00 at off give 0x0201, that
            // is 513.
            ulong v = 0;
            for (int i = 5; i >= 0; i--)
                v = (v << 8) | buf[off + i];
            return v;
        }

        private static bool SendAtaSmartCommand(SafeFileHandle h, byte features, out byte[] dataOut, out string error)
        {
            return SendAtaCommand(h, 0xB0, features, 0x4F, 0xC2, out dataOut, out error);
        }

        // Construit ATA_PASS_THROUGH_EX suivi du tampon de 512 octets :
        // DataBufferOffset a l'offset 20 (x86) ou 24 (x64).
        public static byte[] BuildAtaPassThrough(byte command, byte features, byte lbaMid, byte lbaHigh, bool is64)
        {
            // This overload passes 0 as LBA low.
            return BuildAtaPassThrough(command, features, 0, lbaMid, lbaHigh, is64);
        }

        public static byte[] BuildAtaPassThrough(byte command, byte features, byte lbaLow, byte lbaMid, byte lbaHigh, bool is64)
        {
            // The struct is 48 bytes on 64-bit and 40 on 32-bit. The pointer-sized
            // DataBufferOffset sits at offset 24 instead of 20, which shifts the two 8-byte task
            // files after it. The 512-byte data area follows directly, so the struct size is also
            // the data offset.
            int structSize = is64 ? 48 : 40;
            byte[] buffer = new byte[structSize + 512];
            WriteU16(buffer, 0, (ushort)structSize); // Length
            // The flags ask for a data-in transfer and require the drive-ready status.
            WriteU16(buffer, 2, 3);                 // AtaFlags : DRDY_REQUIRED 0x01 + DATA_IN 0x02
            WriteU32(buffer, 8, 512);               // DataTransferLength
            // TimeOutValue is in seconds.
            WriteU32(buffer, 12, 10);               // TimeOutValue
            if (is64)
            {
                // DataBufferOffset is counted from the start of the struct, so the data area
                // begins right after it.
                WriteU64(buffer, 24, (ulong)structSize); // offset du buffer de donnees
            }
            else
            {
                WriteU32(buffer, 20, (uint)structSize);
            }
            // CurrentTaskFile a l'offset Length-8 : Features, SectorCount,
            // LBA Low, LBA Mid, LBA High, Device et Command.
            int ide = structSize - 8;
            buffer[ide] = features;
            // Sector count 1 requests one 512-byte page. 0xA0 goes in the device register, and the
            // command byte is the last task-file byte written.
            buffer[ide + 1] = 1;
            buffer[ide + 2] = lbaLow;
            buffer[ide + 3] = lbaMid;
            buffer[ide + 4] = lbaHigh;
            buffer[ide + 5] = 0xA0;
            buffer[ide + 6] = command;
            return buffer;
        }

        private static bool SendAtaCommand(SafeFileHandle h, byte command, byte features, byte lbaMid, byte lbaHigh, out byte[] dataOut, out string error)
        {
            // Passes 0 as LBA low to the full overload.
            return SendAtaCommand(h, command, features, 0, lbaMid, lbaHigh, out dataOut, out error);
        }

        private static bool SendAtaCommand(SafeFileHandle h, byte command, byte features, byte lbaLow, byte lbaMid, byte lbaHigh, out byte[] dataOut, out string error)
        {
            dataOut = null;
            error = "";
            // This must match the size BuildAtaPassThrough used, because the 512 data bytes are
            // copied from that offset of the same buffer.
            int structSize = (IntPtr.Size == 8) ? 48 : 40;
            byte[] buffer = BuildAtaPassThrough(command, features, lbaLow, lbaMid, lbaHigh, IntPtr.Size == 8);
            uint ret;
            // The same array serves as input and output, so on success the driver's data sits in
            // place after the struct.
            bool ok = DeviceIoControl(h, IOCTL_ATA_PASS_THROUGH,
                buffer, (uint)buffer.Length,
                buffer, (uint)buffer.Length, out ret, IntPtr.Zero);
            if (!ok)
            {
                int err = Marshal.GetLastWin32Error();
                error = new Win32Exception(err).Message + " (code " + err + ")";
                return false;
            }
            dataOut = new byte[512];
            Array.Copy(buffer, structSize, dataOut, 0, 512);
            return true;
        }

        // Meme commande mais encapsulee ATA-sur-SCSI (SAT, CDB ATA PASS-THROUGH
        // de 16 octets) via IOCTL_SCSI_PASS_THROUGH_DIRECT : pour les disques
        // USB. Dans le CDB : octet 4 = features, 6 = nombre de secteurs,
        // 8/10/12 = LBA bas/moyen/haut, 13 = device, 14 = commande.
        private static bool SendAtaSmartCommandViaScsi(SafeFileHandle h, byte features, out byte[] dataOut, out string error)
        {
            return SendAtaCommandViaScsi(h, 0xB0, features, 0x4F, 0xC2, out dataOut, out error);
        }

        private static bool SendAtaCommandViaScsi(SafeFileHandle h, byte command, byte features, byte lbaMid, byte lbaHigh, out byte[] dataOut, out string error)
        {
            // Passes 0 as LBA low to the full overload.
            return SendAtaCommandViaScsi(h, command, features, 0, lbaMid, lbaHigh, out dataOut, out error);
        }

        private static bool SendAtaCommandViaScsi(SafeFileHandle h, byte command, byte features, byte lbaLow, byte lbaMid, byte lbaHigh, out byte[] dataOut, out string error)
        {
            dataOut = null;
            error = "";
            // The struct is 56 bytes on 64-bit and 44 on 32-bit. The DataBuffer pointer moves from
            // offset 20 to 24, shifting SenseInfoOffset and the 16-byte CDB. A 32-byte sense area
            // follows the struct in the same buffer.
            int structSize = (IntPtr.Size == 8) ? 56 : 44;
            int senseLen = 32;
            byte[] buffer = new byte[structSize + senseLen];
            byte[] data = new byte[512];
            // The direct variant passes a real address for the data, so the 512-byte array is
            // pinned to keep the garbage collector from moving it during the call. The pin is
            // released in finally on every path.
            GCHandle pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                WriteU16(buffer, 0, (ushort)structSize);   // Length
                buffer[2] = 0;                             // ScsiStatus (sortie)
                buffer[3] = 0; buffer[4] = 0; buffer[5] = 0; // PathId, TargetId, Lun
                buffer[6] = 16;                            // CdbLength
                buffer[7] = (byte)senseLen;                // SenseInfoLength
                // DataIn 1 means data flows from the device.
                buffer[8] = 1;                             // DataIn : SCSI_IOCTL_DATA_IN
                WriteU32(buffer, 12, 512);                 // DataTransferLength
                WriteU32(buffer, 16, 10);                  // TimeOutValue
                int dataOffsetPos = 20;
                int cdbPos;
                if (IntPtr.Size == 8)
                {
                    // Stores the pinned array's address as 8 bytes. The 32-bit branch stores a
                    // 4-byte address at offset 20 instead, and SenseInfoOffset and the CDB start 4
                    // and 8 bytes earlier.
                    WriteU64(buffer, 24, (ulong)pinned.AddrOfPinnedObject().ToInt64());
                    WriteU32(buffer, 32, (uint)structSize); // SenseInfoOffset
                    cdbPos = 36;
                }
                else
                {
                    WriteU32(buffer, dataOffsetPos, (uint)pinned.AddrOfPinnedObject().ToInt32());
                    WriteU32(buffer, 24, (uint)structSize); // SenseInfoOffset
                    cdbPos = 28;
                }
                // CDB 16 octets ATA PASS-THROUGH (16), protocole 4 : PIO DATA_IN.
                byte[] cdb = new byte[] {
                    0x85, (byte)(4 << 1), (byte)((1 << 3) | (1 << 2) | 2), 0,
                    features, 0,
                    1, 0,          // SectorCount
                    lbaLow, 0,     // LBA Low
                    lbaMid, 0,     // LBA Mid
                    lbaHigh, 0xA0, // LBA High + Device
                    command, 0
                };
                // CDB layout: opcode 0x85 (ATA PASS-THROUGH 16). Byte 1 holds protocol 4 shifted
                // left. Byte 2 is 0x0E: transfer from the device, length counted in blocks and
                // taken from the sector count field. Bytes 3, 5, 7, 9 and 11 are the zeroed high
                // halves of the extended fields, and byte 15 is the control byte.
                Array.Copy(cdb, 0, buffer, cdbPos, 16);

                uint ret;
                bool ok = DeviceIoControl(h, IOCTL_SCSI_PASS_THROUGH_DIRECT,
                    buffer, (uint)buffer.Length, buffer, (uint)buffer.Length,
                    out ret, IntPtr.Zero);
                if (!ok)
                {
                    int err = Marshal.GetLastWin32Error();
                    error = new Win32Exception(err).Message + " (code " + err + ")";
                    return false;
                }
                // The driver writes the SCSI status back at offset 2 of the same buffer. A nonzero
                // status fails the read even though DeviceIoControl returned true.
                byte scsiStatus = buffer[2];
                if (scsiStatus != 0)
                {
                    // On remonte le code brut plutot qu'un decodage des
                    // donnees de sense.
                    error = "le périphérique a répondu par une erreur SCSI (statut " + scsiStatus + ")";
                    return false;
                }
                // The pinned array itself is returned; releasing the pin does not change its
                // contents.
                dataOut = data;
                return true;
            }
            finally
            {
                pinned.Free();
            }
        }

        // NVMe : journal de sante 02h (SMART/Health Information) via
        // IOCTL_STORAGE_QUERY_PROPERTY + StorageDeviceProtocolSpecificProperty,
        // protocole NVMe, type de donnees Log Page.
        private static SmartRawInfo ReadNvme(uint diskNumber)
        {
            SmartRawInfo info = new SmartRawInfo();
            info.IsNvme = true;
            using (SafeFileHandle h = NativeMethods.OpenRaw(@"\\.\PhysicalDrive" + diskNumber, true, true))
            {
                // A failed identity query is ignored, so the health log is still read.
                try { info.Identity = ReadNvmeIdentity(h); } catch { }
                // 560 bytes: 8 for PropertyId and QueryType, 40 for
                // STORAGE_PROTOCOL_SPECIFIC_DATA, and 512 for the log page.
                const uint total = 560;
                byte[] buf = new byte[total];
                WriteU32(buf, 0, 50); // STORAGE_PROPERTY_QUERY.PropertyId : StorageDeviceProtocolSpecificProperty
                WriteU32(buf, 4, 0);  // QueryType : PropertyStandardQuery
                // STORAGE_PROTOCOL_SPECIFIC_DATA a l'offset 8 :
                WriteU32(buf, 8, 3);    // ProtocolType : ProtocolTypeNvme
                WriteU32(buf, 12, 2);   // DataType : NVMeDataTypeLogPage
                WriteU32(buf, 16, 2);   // ProtocolDataRequestValue : NVME_LOG_PAGE_HEALTH_INFO
                WriteU32(buf, 20, 0);   // ProtocolDataRequestSubValue
                // The offset is counted from the protocol-data structure at buffer offset 8, so
                // the log lands at 8 + 40 = 48, where it is copied from below.
                WriteU32(buf, 24, 40);  // ProtocolDataOffset : depuis le debut de la structure
                WriteU32(buf, 28, 512); // ProtocolDataLength

                uint ret;
                // On refusal, Supported stays false and Nvme stays unset; only Note and any
                // Identity are filled in.
                if (!DeviceIoControl(h, IOCTL_STORAGE_QUERY_PROPERTY, buf, total, buf, total, out ret, IntPtr.Zero))
                {
                    int err = Marshal.GetLastWin32Error();
                    info.Note = "Lecture du journal de santé NVMe refusée : " + new Win32Exception(err).Message + " (code " + err + ").";
                    return info;
                }

                // Donnees du journal : STORAGE_PROTOCOL_SPECIFIC_DATA (offset 8)
                // + ProtocolDataOffset 40, soit l'offset 48 dans le buffer sortant.
                byte[] log = new byte[512];
                Array.Copy(buf, 48, log, 0, 512);
                info.Nvme = ParseNvmeHealthLog(log);
                // Supported is set without inspecting the log contents; any page the driver
                // returns counts.
                info.Supported = true;
                return info;
            }
        }

        // Identite NVMe via IDENTIFY CONTROLLER (CNS=1) emis par
        // IOCTL_STORAGE_QUERY_PROPERTY : STORAGE_PROTOCOL_SPECIFIC_DATA
        // (NVMeDataTypeIdentify, RequestValue 1) + Identify Controller
        // structure de 4 096 octets. Modele @24, serial @4, version @64 ASCII.
        private static DriveIdentity ReadNvmeIdentity(SafeFileHandle h)
        {
            // Uses the same query layout as the health log, with data type 1, request value 1 and
            // a 4096-byte payload that starts at offset 48.
            byte[] buf = new byte[4144]; // 48 + 4096 octets
            WriteU32(buf, 0, 50); WriteU32(buf, 4, 0);
            WriteU32(buf, 8, 3); WriteU32(buf, 12, 1); // NVMeDataTypeIdentify
            WriteU32(buf, 16, 1); WriteU32(buf, 20, 0);
            WriteU32(buf, 24, 40); WriteU32(buf, 28, 4096);
            uint ret;
            if (!DeviceIoControl(h, IOCTL_STORAGE_QUERY_PROPERTY, buf, (uint)buf.Length, buf, (uint)buf.Length, out ret, IntPtr.Zero))
                return null;
            byte[] id = new byte[4096];
            Array.Copy(buf, 48, id, 0, 4096);
            // Returns null when the controller's model field is blank, as decided by
            // ParseNvmeIdentify.
            return ParseNvmeIdentify(id);
        }

        public static DriveIdentity ParseNvmeIdentify(byte[] page)
        {
            // 72 bytes is the end of the 8-byte firmware field at offset 64; shorter or null input
            // gives null.
            if (page == null || page.Length < 72) return null;
            DriveIdentity d = new DriveIdentity();
            // The fields are read as plain ASCII in byte order, without the byte-pair swap used
            // for ATA strings.
            d.Serial = AsciiField(page, 4, 20);
            d.Model = AsciiField(page, 24, 40);
            d.Firmware = AsciiField(page, 64, 8);
            // 1 is the solid-state marker that ParseIdentify also uses; it is set for every NVMe
            // identity.
            d.RotationRpm = 1; // 1 = dispositif a etat solide
            d.LinkSpeed = "PCIe / NVMe";
            // A model made only of spaces or non-printable bytes rejects the whole identity.
            return d.Model.Length > 0 ? d : null;
        }

        private static string AsciiField(byte[] b, int off, int len)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < len; i++)
            {
                byte c = b[off + i];
                // Bytes outside printable ASCII 0x20-0x7E become spaces, which are then trimmed
                // and collapsed.
                sb.Append((c >= 0x20 && c < 0x7F) ? (char)c : ' ');
            }
            return CollapseSpaces(sb.ToString());
        }

        private static string CollapseSpaces(string s)
        {
            // Trims both ends, then replaces double spaces until none remain: "  AB    C " becomes
            // "AB C".
            s = s.Trim();
            while (s.Contains("  ")) s = s.Replace("  ", " ");
            return s;
        }

        // Page IDENTIFY DEVICE ATA : chaines ASCII aux octets de chaque mot
        // echanges (format ATA). Capacite LBA48 (mots 100-103) si le mot 83
        // bit 10 l'annonce, sinon mots 60-61. Le mot de rotation vaut 0x0001
        // pour un disque a etat solide.
        public static DriveIdentity ParseIdentify(byte[] p)
        {
            // The model field is the acceptance test: a page with a blank model is rejected, which
            // is also how TryAta grades the IDENTIFY reply.
            if (p == null || p.Length < 512) return null;
            DriveIdentity i = new DriveIdentity();
            // Word offsets: serial in words 10-19, firmware in 23-26, model in 27-46, each two
            // characters per word.
            i.Serial = AtaString(p, 10, 20); // mots 10-19
            i.Firmware = AtaString(p, 23, 8); // mots 23-26
            i.Model = AtaString(p, 27, 40); // mots 27-46
            if (i.Model.Length == 0) return null;

            ulong sectors;
            ushort csp = Word(p, 83);
            // Uses the LBA48 count from words 100-103 when word 83 bit 10 is set. 0xFFFF is
            // excluded because it would set every bit. Otherwise the 28-bit count from words 60-61
            // is used.
            if ((csp & (1 << 10)) != 0 && csp != 0xFFFF)
                sectors = Word(p, 100) | ((ulong)Word(p, 101) << 16)
                        | ((ulong)Word(p, 102) << 32) | ((ulong)Word(p, 103) << 48);
            else
                sectors = Word(p, 60) | ((ulong)Word(p, 61) << 16);
            uint sectorSize = 512;
            ushort sectorInfo = Word(p, 106);
            // Word 106 is valid only when bits 15-14 read 01. Bit 12 then says words 117-118 hold
            // the logical sector size in 16-bit words: 2048 words gives 4096 bytes. Values outside
            // 256-16384 words leave 512.
            if ((sectorInfo & 0xC000) == 0x4000 && (sectorInfo & 0x1000) != 0)
            {
                uint words = (uint)Word(p, 117) | ((uint)Word(p, 118) << 16);
                if (words >= 256 && words <= 16384) sectorSize = words * 2;
            }
            // Capacity is set only for a count in (0, 2^40). Example: 976,773,168 sectors of 512
            // bytes give 500,107,862,016 bytes.
            if (sectors > 0 && sectors < (1UL << 40))
                i.CapacityBytes = (long)sectors * sectorSize;

            ushort rot = Word(p, 217);
            // 1 marks solid state, and 1025 to 65534 is taken as rpm; other values leave
            // RotationRpm at its default.
            if (rot == 0x0001) i.RotationRpm = 1;
            else if (rot > 1024 && rot < 0xFFFF) i.RotationRpm = rot;

            // The low nibble of word 168 selects the form factor; 0 and 6-15 leave it unset.
            switch (Word(p, 168) & 0x0F)
            {
                case 1: i.FormFactor = "5,25 po"; break;
                case 2: i.FormFactor = "3,5 po"; break;
                case 3: i.FormFactor = "2,5 po"; break;
                case 4: i.FormFactor = "1,8 po"; break;
                case 5: i.FormFactor = "moins de 1,8 po"; break;
            }

            int gen = 0;
            // Word 77 bits 3-1 give the current link speed. When word 77 is 0xFFFF or those bits
            // are zero, the highest supported speed among word 76 bits 3, 2 and 1 is used.
            // Example: word 76 = 0x010E has bit 3 set, giving generation 3 and "SATA 6 Gb/s".
            if (Word(p, 77) != 0xFFFF) gen = (Word(p, 77) >> 1) & 7;
            if (gen == 0)
            {
                ushort so = Word(p, 76);
                if (so != 0x0000 && so != 0xFFFF)
                    gen = (so & (1 << 3)) != 0 ? 3 : (so & (1 << 2)) != 0 ? 2 : (so & (1 << 1)) != 0 ? 1 : 0;
            }
            // With generation 0 LinkSpeed is the empty string.
            i.LinkSpeed = gen == 3 ? "SATA 6 Gb/s" : gen == 2 ? "SATA 3 Gb/s" : gen == 1 ? "SATA 1,5 Gb/s" : "";
            return i;
        }

        private static ushort Word(byte[] p, int index)
        {
            // The index counts 16-bit words, little-endian: word 83 is bytes 166 and 167.
            return (ushort)(p[index * 2] | (p[index * 2 + 1] << 8));
        }

        private static string AtaString(byte[] p, int firstWord, int byteLen)
        {
            StringBuilder sb = new StringBuilder();
            for (int w = 0; w < byteLen / 2; w++)
            {
                // ATA strings put the first character in the high byte of each word, so each pair
                // is swapped: bytes 'A', 'S' in memory read as "SA".
                byte hi = p[(firstWord + w) * 2 + 1];
                byte lo = p[(firstWord + w) * 2];
                sb.Append((hi >= 0x20 && hi < 0x7F) ? (char)hi : ' ');
                sb.Append((lo >= 0x20 && lo < 0x7F) ? (char)lo : ' ');
            }
            return CollapseSpaces(sb.ToString());
        }

        // Marque deduite d'un prefixe de modele connu.
        public static string BrandFromModel(string model)
        {
            // A null or empty model gives "".
            if (string.IsNullOrEmpty(model)) return "";
            string m = model.Trim().ToUpperInvariant();
            string[][] prefixMap = new string[][] {
                new[] { "WDC ", "Western Digital" }, new[] { "WD ", "Western Digital" }, new[] { "WDS", "Western Digital" },
                new[] { "SANDISK", "SanDisk" }, new[] { "SDSS", "SanDisk" },
                new[] { "SEAGATE", "Seagate" }, new[] { "SAMSUNG", "Samsung" }, new[] { "MZ", "Samsung" },
                new[] { "CRUCIAL", "Crucial" }, new[] { "KINGSTON", "Kingston" }, new[] { "SA400", "Kingston" },
                new[] { "SNV", "Kingston" }, new[] { "SKC", "Kingston" }, new[] { "SUV", "Kingston" },
                new[] { "TOSHIBA", "Toshiba" }, new[] { "MQ0", "Toshiba" }, new[] { "KXG", "Toshiba" },
                new[] { "THNS", "Toshiba" }, new[] { "HGST", "HGST" }, new[] { "HITACHI", "Hitachi" },
                new[] { "HTS", "Hitachi" }, new[] { "INTEL", "Intel" }, new[] { "SSDPE", "Intel" },
                new[] { "SSDSC", "Intel" }, new[] { "HFS", "SK hynix" }, new[] { "SK HYNIX", "SK hynix" },
                new[] { "MICRON", "Micron" }, new[] { "MTFD", "Micron" }, new[] { "TRANSCEND", "Transcend" },
                new[] { "ADATA", "ADATA" }, new[] { "XPG", "ADATA" }, new[] { "PNY", "PNY" },
                new[] { "CORSAIR", "Corsair" }, new[] { "LEXAR", "Lexar" }, new[] { "PATRIOT", "Patriot" },
                new[] { "PLEXTOR", "Plextor" }, new[] { "OCZ", "OCZ" }, new[] { "MAXTOR", "Maxtor" },
                new[] { "FUJITSU", "Fujitsu" }, new[] { "APACER", "Apacer" }, new[] { "GIGABYTE", "Gigabyte" },
                new[] { "NETAC", "Netac" }, new[] { "TEAM", "TeamGroup" }
            };
            // The first matching prefix wins, in table order, tested against the trimmed,
            // upper-cased model; all prefixes are written in upper case so the match ignores case.
            foreach (string[] m2 in prefixMap)
                if (m.StartsWith(m2[0])) return m2[1];
            // These checks run only when no table prefix matched: two fixed letters followed by a
            // digit, in a model longer than three characters.
            if (m.Length > 3 && m[0] == 'S' && m[1] == 'T' && char.IsDigit(m[2])) return "Seagate";
            if (m.Length > 3 && m[0] == 'C' && m[1] == 'T' && char.IsDigit(m[2])) return "Crucial";
            return "";
        }

        // Journal NVMe 02h, 512 octets : avertissement critique (0),
        // temperature en K (1-2), reserve disponible/seuil/usure (3, 4, 5),
        // lectures/ecritures en unites de 512 000 octets, cycles
        // d'alimentation, heures, arrets non securises et erreurs media
        // (compteurs dont seuls les 8 premiers octets sont lus).
        public static SmartNvmeInfo ParseNvmeHealthLog(byte[] logPage)
        {
            SmartNvmeInfo nvme = new SmartNvmeInfo();
            
            // Offsets follow the NVMe SMART/Health log layout. Byte 0 holds the critical-warning
            // bits, stored unchanged.
            nvme.CriticalWarning = logPage[0];
            
            ushort temp1 = (ushort)(logPage[1] | (logPage[2] << 8));
            // The temperature is in kelvin, little-endian: 0x0138 = 312 K gives 38.85 °C.
            nvme.TemperatureC = temp1 - 273.15;

            nvme.AvailableSparePercent = logPage[3];
            nvme.AvailableSpareThresholdPercent = logPage[4];
            nvme.PercentageUsed = logPage[5];
            
            double dataUnitsRead = ReadU64(logPage, 32);
            // One data unit is 512,000 bytes, converted to decimal gigabytes: 2,000,000 units give
            // 1,024 GB.
            nvme.DataUnitsReadGB = (dataUnitsRead * 512000.0) / 1000000000.0;

            double dataUnitsWritten = ReadU64(logPage, 48);
            nvme.DataUnitsWrittenGB = (dataUnitsWritten * 512000.0) / 1000000000.0;

            // Each of these counters is 16 bytes in the log; only the low 8 bytes are read, at
            // offsets 112, 128, 144 and 160.
            nvme.PowerCycles = ReadU64(logPage, 112);
            nvme.PowerOnHours = ReadU64(logPage, 128);
            nvme.UnsafeShutdowns = ReadU64(logPage, 144);
            nvme.MediaErrors = ReadU64(logPage, 160);
            
            return nvme;
        }

        private static ulong ReadU64(byte[] buf, int off)
        {
            ulong v = 0;
            // Little-endian: the value is built from byte 7 down to byte 0.
            for (int i = 7; i >= 0; i--)
                v = (v << 8) | buf[off + i];
            return v;
        }

        private static void WriteU16(byte[] buf, int off, ushort v)
        {
            // Little-endian writers used to fill the native request structures; each writes
            // exactly 2, 4 or 8 bytes starting at off.
            buf[off] = (byte)v;
            buf[off + 1] = (byte)(v >> 8);
        }

        private static void WriteU32(byte[] buf, int off, uint v)
        {
            for (int i = 0; i < 4; i++)
                buf[off + i] = (byte)(v >> (8 * i));
        }

        private static void WriteU64(byte[] buf, int off, ulong v)
        {
            for (int i = 0; i < 8; i++)
                buf[off + i] = (byte)(v >> (8 * i));
        }

        // Libelles des attributs S.M.A.R.T. les plus courants ; les autres
        // identifiants restent sans nom.
        private static string SmartAttributeName(byte id)
        {
            // An unlisted ID gets a generated label, so 0xF9 becomes "Attribut 0xF9"; every
            // attribute therefore has a non-empty Name.
            switch (id)
            {
                case 0x01: return "Taux d'erreurs de lecture";
                case 0x02: return "Temps de mise en route";
                case 0x03: return "Temps de démarrage des plateaux";
                case 0x04: return "Nombre de démarrages/arrêts";
                case 0x05: return "Secteurs réattribués";
                case 0x07: return "Taux d'erreurs de recherche (seek)";
                case 0x08: return "Temps de recherche moyen";
                case 0x09: return "Heures de fonctionnement";
                case 0x0A: return "Nombre de tentatives de redémarrage";
                case 0x0B: return "Recalibration";
                case 0x0C: return "Nombre de cycles d'alimentation";
                case 0x64: return "Nombre total d'effacements (SSD)";
                case 0x65: return "Attribut spécifique au constructeur";
                case 0xAA: return "Nombre de blocs disponibles (spare)";
                case 0xAB: return "Comptage de programmation (SSD)";
                case 0xAC: return "Comptage d'effacement (SSD)";
                case 0xAE: return "Coupures d'alimentation imprévues (SSD)";
                case 0xAF: return "Échecs de programmation, pire puce";
                case 0xB0: return "Échecs d'effacement, pire puce";
                case 0xB1: return "Usure/comptage d'effacement";
                case 0xB2: return "Blocs de réserve utilisés, pire puce";
                case 0xB3: return "Blocs de réserve utilisés (total)";
                case 0xB4: return "Blocs de réserve inutilisés (total)";
                case 0xB7: return "Blocs défectueux en fonctionnement / renégociations SATA";
                case 0xB8: return "Erreur bout-en-bout";
                case 0xBB: return "Erreurs non corrigées signalées";
                case 0xBE: return "Température (air)";
                case 0xC0: return "Coupures d'alimentation imprévues";
                case 0xC2: return "Température";
                case 0xC3: return "ECC matériel récupéré";
                case 0xC4: return "Nombre de réattributions";
                case 0xC5: return "Secteurs en attente de réattribution";
                case 0xC6: return "Secteurs illisibles (hors ligne)";
                case 0xC7: return "Erreurs CRC UltraDMA";
                case 0xC8: return "Réécritures";
                case 0xC9: return "Taux d'erreurs de lecture non corrigibles";
                case 0xCC: return "Taux de corrections ECC logicielles";

                case 0xE7: return "Vie restante du SSD";
                case 0xE8: return "Vie restante estimée (SSD)";
                case 0xE9: return "Indicateur d'usure (SSD)";
                case 0xF0: return "Débit de tête";
                case 0xF1: return "Total des données écrites (LBA)";
                case 0xF2: return "Total des données lues (LBA)";
                default: return "Attribut 0x" + id.ToString("X2");
            }
        }

    }
}
