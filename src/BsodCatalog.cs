/*
 * Builds a fixed table that maps Windows stop codes to French help cards (name, meaning, likely
 * causes, troubleshooting steps and auto-fix keys), then offers lookup by code, a sorted listing
 * and free-text search. The table is filled once, when the class is first used. The hand-written
 * entries go in first. Lines from BsodData then add codes not yet present, built from category
 * templates, and set a category and hardware hint on every code they list. Get returns null for an
 * absent code, Unknown makes a generic card, and Search decides between code lookup and name
 * lookup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DiskCloner
{
    /// <summary>
    /// Catalogue des codes d'arrêt Windows (BSOD) : explications en français et pistes de dépannage.
    /// Le catalogue couvre les codes les plus fréquents ; tout code inconnu reçoit malgré tout des
    /// pistes génériques valables pour la plupart des écrans bleus.
    /// </summary>
    public static class BsodCatalog
    {
        /// <summary>
        /// Filled once by Build when the static class is initialised. Every public member reads
        /// this dictionary and none writes to it, so Count, Get, All and Search all see the same
        /// merged content.
        /// </summary>
        private static readonly Dictionary<uint, BsodInfo> Map = Build();

        /// <summary>
        /// Shorthand that keeps each catalogue entry to one call. The trailing params array becomes
        /// AutoFixes, so the string keys listed after the steps array are stored in the order
        /// written. Category and Hw are left unset here; Build's data loop sets them.
        /// </summary>
        private static BsodInfo E(uint code, string name, string meaning, string[] causes, string[] steps,
                                  params string[] auto)
        {
            return new BsodInfo { Code = code, Name = name, Meaning = meaning,
                                  Causes = causes, Steps = steps, AutoFixes = auto };
        }

        /// <summary>
        /// Works in two passes, and the order matters. First the hand-written entries go into the
        /// dictionary. Then each BsodData line either creates a template-based entry for a code
        /// that is still missing, or only sets Category and Hw on an entry that already exists.
        /// Because of this, hand-written texts are never replaced by category templates.
        /// </summary>
        private static Dictionary<uint, BsodInfo> Build()
        {
            var d = new Dictionary<uint, BsodInfo>();
            // Uses the indexer rather than Add. If two calls use the same code, the later entry
            // quietly replaces the earlier one instead of throwing.
            Action<BsodInfo> add = delegate(BsodInfo b) { d[b.Code] = b; };

            // The codes need not be in numeric order (0xFC and 0x23 come near the end). Order only
            // matters for the same-code replacement noted above, and All sorts its output anyway.
            add(E(0x0000000A, "IRQL_NOT_LESS_OR_EQUAL",
                "Un pilote ou le système a accédé à une zone de mémoire à laquelle il n'avait pas le droit, à un moment critique.",
                new[] {
                    "Pilote défectueux ou incompatible (réseau, carte graphique, antivirus, VPN)",
                    "Mémoire vive (RAM) défectueuse",
                    "Matériel ou logiciel récemment installé"
                },
                new[] {
                    "Retirer le dernier pilote ou logiciel installé avant les premiers écrans bleus",
                    "Mettre à jour les pilotes réseau et graphique depuis le site du fabricant",
                    "Tester la mémoire vive (Diagnostic de mémoire Windows ou MemTest86)"
                },
                "drivers", "sfc", "chkdsk", "memory"));

            add(E(0x00000019, "BAD_POOL_HEADER",
                "La mémoire réservée par le système est corrompue.",
                new[] { "Pilote défectueux", "Mémoire vive défectueuse", "Fichiers système endommagés" },
                new[] { "Retirer les pilotes récents", "Tester la mémoire vive", "Réparer les fichiers système" },
                "drivers", "sfc", "memory"));

            add(E(0x0000001A, "MEMORY_MANAGEMENT",
                "Le gestionnaire de mémoire de Windows a détecté une erreur grave.",
                new[] {
                    "Mémoire vive (RAM) défectueuse ou mal enfichée",
                    "Matériel récemment installé (barrette, carte)",
                    "Pilote défectueux ou disque en mauvais état"
                },
                new[] { "Retirer le matériel installé récemment", "Tester la mémoire vive, barrette par barrette",
                        "Vérifier l'état du disque" },
                "memory", "diskhealth", "sfc", "drivers"));

            add(E(0x0000001E, "KMODE_EXCEPTION_NOT_HANDLED",
                "Un programme du noyau a provoqué une erreur que Windows ne sait pas traiter.",
                new[] {
                    "Pilote défectueux ou incompatible",
                    "Mémoire vive défectueuse",
                    "Mise à jour Windows ou BIOS incompatible"
                },
                new[] { "Retirer le dernier pilote installé", "Mettre à jour le BIOS et les pilotes",
                        "Désinstaller la dernière mise à jour Windows" },
                "drivers", "packages", "sfc", "memory"));

            add(E(0x00000024, "NTFS_FILE_SYSTEM",
                "Le système de fichiers NTFS a rencontré une erreur : le disque contient des erreurs ou est défaillant.",
                new[] {
                    "Erreurs sur le système de fichiers",
                    "Disque dur ou SSD en fin de vie, secteurs défectueux",
                    "Câble SATA/USB défectueux, coupure d'alimentation"
                },
                new[] { "Vérifier et réparer le disque (chkdsk)",
                        "Contrôler la santé du disque (S.M.A.R.T.) et sauvegarder ses données",
                        "Changer le câble SATA/USB" },
                "chkdsk", "diskhealth", "sfc"));

            add(E(0x0000003B, "SYSTEM_SERVICE_EXCEPTION",
                "Une erreur est survenue pendant l'exécution d'un service système.",
                new[] {
                    "Pilote graphique ou de périphérique défectueux",
                    "Fichiers système endommagés",
                    "Logiciel de sécurité ou de virtualisation en conflit"
                },
                new[] { "Mettre à jour ou retirer le pilote graphique",
                        "Réparer les fichiers système",
                        "Désinstaller temporairement l'antivirus tiers" },
                "drivers", "sfc", "dism-restore", "packages"));

            add(E(0x0000004E, "PFN_LIST_CORRUPT",
                "La liste des pages de mémoire du système est corrompue.",
                new[] { "Pilote défectueux", "Mémoire vive défectueuse" },
                new[] { "Retirer les pilotes récents", "Tester la mémoire vive" },
                "drivers", "memory", "sfc"));

            add(E(0x00000050, "PAGE_FAULT_IN_NONPAGED_AREA",
                "Windows a cherché des données à un endroit de la mémoire où elles devraient se trouver, sans les trouver.",
                new[] {
                    "Mémoire vive (RAM) défectueuse",
                    "Pilote ou service défectueux (antivirus notamment)",
                    "Système de fichiers endommagé"
                },
                new[] { "Tester la mémoire vive", "Désinstaller ou mettre à jour l'antivirus et les pilotes récents",
                        "Vérifier le disque" },
                "memory", "drivers", "chkdsk", "sfc"));

            add(E(0x0000007A, "KERNEL_DATA_INPAGE_ERROR",
                "Windows n'a pas réussi à relire des données depuis le disque vers la mémoire.",
                new[] {
                    "Disque dur ou SSD défaillant, secteurs défectueux",
                    "Câble SATA/USB ou contrôleur défectueux",
                    "Mémoire vive défectueuse"
                },
                new[] { "Contrôler la santé du disque et sauvegarder immédiatement les données",
                        "Changer le câble, tester un autre port", "Vérifier le disque (chkdsk)" },
                "diskhealth", "chkdsk", "memory"));

            add(E(0x00000077, "KERNEL_STACK_INPAGE_ERROR",
                "Windows n'a pas pu lire, depuis le disque, une donnée nécessaire au fonctionnement du noyau.",
                new[] { "Disque défaillant ou câble défectueux", "Mémoire vive défectueuse" },
                new[] { "Contrôler la santé du disque", "Changer le câble de données" },
                "diskhealth", "chkdsk", "memory"));

            // This entry's first step refers to an automatic repair. Its auto-fix keys ("storage",
            // "boot", "chkdsk") are the values stored in AutoFixes for that purpose.
            add(E(0x0000007B, "INACCESSIBLE_BOOT_DEVICE",
                "Windows ne parvient plus à accéder au disque sur lequel il est installé au démarrage.",
                new[] {
                    "Le disque a été cloné ou déplacé vers un autre ordinateur (pilote de stockage AHCI/NVMe/RAID différent)",
                    "Mode du contrôleur modifié dans le BIOS (AHCI ↔ RAID/RST)",
                    "Système de fichiers ou configuration de démarrage endommagés"
                },
                new[] { "Activer les pilotes de stockage universels dans ce Windows (réparation automatique)",
                        "Vérifier le mode du contrôleur dans le BIOS (AHCI recommandé)",
                        "Reconstruire le démarrage (BCD/EFI) et vérifier le disque" },
                "storage", "boot", "chkdsk"));

            add(E(0x0000007E, "SYSTEM_THREAD_EXCEPTION_NOT_HANDLED",
                "Un processus système a rencontré une erreur qu'il ne sait pas traiter.",
                new[] { "Pilote défectueux (souvent graphique ou réseau)", "BIOS obsolète",
                        "Fichiers système endommagés" },
                new[] { "Retirer ou mettre à jour le pilote signalé", "Mettre à jour le BIOS",
                        "Réparer les fichiers système" },
                "drivers", "sfc", "packages"));

            add(E(0x0000007F, "UNEXPECTED_KERNEL_MODE_TRAP",
                "Le processeur a signalé une erreur que le noyau ne peut pas gérer.",
                new[] { "Mémoire vive défectueuse", "Surchauffe ou processeur poussé au-delà de ses limites (overclocking)",
                        "Matériel défaillant" },
                new[] { "Retirer l'overclocking", "Vérifier la température et la ventilation",
                        "Tester la mémoire vive" },
                "memory", "drivers"));

            add(E(0x0000008E, "KERNEL_MODE_EXCEPTION_NOT_HANDLED",
                "Une erreur du noyau n'a pas été traitée.",
                new[] { "Pilote défectueux", "Mémoire vive défectueuse", "Logiciel incompatible" },
                new[] { "Retirer les pilotes et logiciels récents", "Tester la mémoire vive" },
                "drivers", "sfc", "memory"));

            add(E(0x0000009C, "MACHINE_CHECK_EXCEPTION",
                "Le processeur a détecté une erreur matérielle grave.",
                new[] { "Processeur, mémoire ou carte mère défaillants",
                        "Surchauffe, alimentation insuffisante ou overclocking" },
                new[] { "Vérifier température et alimentation", "Retirer l'overclocking, tester la mémoire" },
                "memory"));

            add(E(0x0000009F, "DRIVER_POWER_STATE_FAILURE",
                "Un pilote n'a pas répondu correctement à un changement d'état d'alimentation (veille, arrêt).",
                new[] { "Pilote de périphérique (USB, réseau, graphique) défectueux",
                        "Gestion d'énergie mal configurée" },
                new[] { "Mettre à jour les pilotes de la carte mère (chipset) et du réseau",
                        "Désactiver le démarrage rapide" },
                "drivers", "sfc"));

            add(E(0x000000BE, "ATTEMPTED_WRITE_TO_READONLY_MEMORY",
                "Un pilote a tenté d'écrire dans une zone de mémoire protégée.",
                new[] { "Pilote défectueux ou incompatible" },
                new[] { "Retirer le dernier pilote installé" },
                "drivers", "packages"));

            add(E(0x000000C2, "BAD_POOL_CALLER",
                "Un programme a demandé une opération de mémoire invalide.",
                new[] { "Pilote ou logiciel défectueux", "Mémoire vive défectueuse" },
                new[] { "Retirer le dernier pilote ou logiciel installé", "Tester la mémoire vive" },
                "drivers", "memory", "sfc"));

            add(E(0x000000C5, "DRIVER_CORRUPTED_EXPOOL",
                "Un pilote a corrompu la mémoire du système.",
                new[] { "Pilote défectueux", "Mémoire vive défectueuse" },
                new[] { "Retirer les pilotes récents", "Tester la mémoire vive" },
                "drivers", "memory"));

            add(E(0x000000D1, "DRIVER_IRQL_NOT_LESS_OR_EQUAL",
                "Un pilote a accédé à une zone de mémoire invalide.",
                new[] { "Pilote réseau, Wi-Fi, USB ou de stockage défectueux ou obsolète",
                        "Mémoire vive défectueuse" },
                new[] { "Mettre à jour ou retirer le pilote incriminé", "Tester la mémoire vive" },
                "drivers", "packages", "memory", "sfc"));

            add(E(0x000000EA, "THREAD_STUCK_IN_DEVICE_DRIVER",
                "Un pilote (le plus souvent graphique) est resté bloqué.",
                new[] { "Pilote de carte graphique défectueux", "Carte graphique défaillante ou en surchauffe" },
                new[] { "Réinstaller proprement le pilote graphique",
                        "Vérifier la température de la carte graphique" },
                "drivers", "sfc"));

            // This entry has the longest auto-fix list, seven keys. The order written here is the
            // order kept in AutoFixes.
            add(E(0x000000EF, "CRITICAL_PROCESS_DIED",
                "Un processus essentiel de Windows s'est arrêté.",
                new[] { "Fichiers système endommagés", "Disque avec erreurs ou secteurs défectueux",
                        "Pilote ou mise à jour défectueux" },
                new[] { "Réparer les fichiers système", "Vérifier le disque",
                        "Désinstaller la dernière mise à jour ou le dernier pilote" },
                "sfc", "chkdsk", "dism-restore", "revert-pending", "drivers", "packages", "diskhealth"));

            add(E(0x000000F4, "CRITICAL_OBJECT_TERMINATION",
                "Un élément indispensable de Windows s'est arrêté brutalement, souvent parce que le disque n'a plus répondu.",
                new[] { "Disque dur ou SSD défaillant", "Câble SATA/USB défectueux, alimentation instable" },
                new[] { "Contrôler la santé du disque", "Changer le câble, tester un autre port" },
                "diskhealth", "chkdsk", "sfc"));

            add(E(0x00000101, "CLOCK_WATCHDOG_TIMEOUT",
                "Un cœur du processeur n'a pas répondu à temps.",
                new[] { "BIOS obsolète", "Overclocking ou processeur instable", "Pilote défectueux" },
                new[] { "Mettre à jour le BIOS", "Retirer l'overclocking" },
                "drivers"));

            add(E(0x00000109, "CRITICAL_STRUCTURE_CORRUPTION",
                "Le noyau a détecté la modification d'une structure protégée.",
                new[] { "Pilote défectueux ou logiciel de sécurité en conflit", "Mémoire vive défectueuse" },
                new[] { "Retirer les pilotes et logiciels récents", "Tester la mémoire" },
                "drivers", "memory", "sfc"));

            add(E(0x00000116, "VIDEO_TDR_FAILURE",
                "Le pilote de la carte graphique n'a pas répondu et n'a pas pu être relancé.",
                new[] { "Pilote graphique défectueux ou obsolète", "Carte graphique défaillante ou en surchauffe" },
                new[] { "Réinstaller proprement le pilote graphique",
                        "Vérifier la température et l'alimentation" },
                "drivers", "packages"));

            add(E(0x00000117, "VIDEO_TDR_TIMEOUT_DETECTED",
                "La carte graphique a mis trop de temps à répondre.",
                new[] { "Pilote graphique défectueux", "Carte graphique défaillante" },
                new[] { "Réinstaller le pilote graphique" },
                "drivers"));

            add(E(0x00000124, "WHEA_UNCORRECTABLE_ERROR",
                "Le matériel a signalé une erreur grave qu'il n'a pas pu corriger.",
                new[] {
                    "Processeur, mémoire, carte mère ou alimentation défaillants",
                    "Surchauffe ou overclocking"
                },
                new[] { "Tester la mémoire et vérifier les températures",
                        "Retirer l'overclocking", "Mettre à jour le BIOS" },
                "memory", "diskhealth"));

            add(E(0x00000133, "DPC_WATCHDOG_VIOLATION",
                "Un pilote a mis trop de temps à traiter une demande (souvent le pilote de stockage).",
                new[] { "Pilote de stockage ou micrologiciel de SSD obsolète", "Pilote défectueux" },
                new[] { "Mettre à jour le micrologiciel du SSD et les pilotes de stockage",
                        "Utiliser le pilote AHCI standard de Windows" },
                "drivers", "storage", "diskhealth"));

            add(E(0x00000139, "KERNEL_SECURITY_CHECK_FAILURE",
                "Le noyau a détecté une corruption de données.",
                new[] { "Pilote défectueux", "Mémoire vive défectueuse", "Fichiers système endommagés" },
                new[] { "Retirer les pilotes récents", "Réparer les fichiers système", "Tester la mémoire" },
                "drivers", "sfc", "dism-restore", "memory"));

            add(E(0x0000013A, "KERNEL_MODE_HEAP_CORRUPTION",
                "Le tas mémoire du noyau est corrompu.",
                new[] { "Pilote défectueux", "Mémoire vive défectueuse" },
                new[] { "Retirer les pilotes récents", "Tester la mémoire" },
                "drivers", "memory"));

            add(E(0x00000141, "VIDEO_ENGINE_TIMEOUT_DETECTED",
                "Le moteur vidéo de la carte graphique ne répond plus.",
                new[] { "Pilote graphique défectueux", "Carte graphique défaillante" },
                new[] { "Réinstaller le pilote graphique" },
                "drivers"));

            add(E(0x00000154, "UNEXPECTED_STORE_EXCEPTION",
                "Le gestionnaire de stockage a rencontré une erreur inattendue.",
                new[] { "Disque ou SSD défaillant, pilote de stockage", "Antivirus ou logiciel de sécurité en conflit" },
                new[] { "Contrôler la santé du disque", "Mettre à jour le pilote de stockage et le micrologiciel du SSD" },
                "diskhealth", "chkdsk", "drivers", "sfc"));

            add(E(0x000001CA, "SYNTHETIC_WATCHDOG_TIMEOUT",
                "Le système a cessé de répondre (machine virtuelle ou pilote bloqué).",
                new[] { "Pilote défectueux", "Ressources insuffisantes" },
                new[] { "Mettre à jour les pilotes et le BIOS" },
                "drivers"));

            add(E(0x000000FC, "ATTEMPTED_EXECUTE_OF_NOEXECUTE_MEMORY",
                "Un pilote a tenté d'exécuter du code dans une zone de mémoire interdite.",
                new[] { "Pilote défectueux", "Mémoire vive défectueuse" },
                new[] { "Retirer les pilotes récents", "Tester la mémoire" },
                "drivers", "memory"));

            add(E(0x00000023, "FAT_FILE_SYSTEM",
                "Le système de fichiers FAT a rencontré une erreur (partition EFI ou clé USB).",
                new[] { "Partition système EFI ou support FAT endommagé" },
                new[] { "Reconstruire le démarrage (EFI)", "Vérifier le disque" },
                "boot", "chkdsk"));

            // Codes at 0xC0000000 and above fit in uint and are written directly as hex literals.
            // All therefore sorts them after every classic stop code below 0x200.
            add(E(0xC000021A, "STATUS_SYSTEM_PROCESS_TERMINATED",
                "Un processus indispensable au démarrage de la session (Winlogon ou CSRSS) s'est arrêté.",
                new[] { "Fichiers système incohérents ou endommagés",
                        "Mise à jour Windows ou pilote défectueux, mises à jour inachevées",
                        "Disque avec erreurs" },
                new[] { "Annuler les mises à jour inachevées", "Réparer les fichiers système et le disque",
                        "Désinstaller la dernière mise à jour ou le dernier pilote" },
                "revert-pending", "sfc", "chkdsk", "packages", "drivers", "regback"));

            add(E(0xC000000F, "STATUS_NO_SUCH_FILE",
                "Le fichier de configuration de démarrage (BCD) est manquant ou incorrect.",
                new[] { "Configuration de démarrage endommagée ou absente", "Disque cloné ou déplacé" },
                new[] { "Reconstruire le démarrage (BCD/EFI)", "Vérifier le disque" },
                "boot", "chkdsk"));

            add(E(0xC0000225, "STATUS_NOT_FOUND",
                "Le gestionnaire de démarrage ne trouve pas le système à lancer.",
                new[] { "Configuration de démarrage endommagée", "Mode BIOS (UEFI/Legacy) ne correspondant pas au disque" },
                new[] { "Reconstruire le démarrage (BCD/EFI)", "Vérifier le mode UEFI/Legacy du BIOS" },
                "boot"));

            add(E(0xC0000034, "STATUS_OBJECT_NAME_NOT_FOUND",
                "Une entrée du menu de démarrage est introuvable.",
                new[] { "Configuration de démarrage endommagée" },
                new[] { "Reconstruire le démarrage (BCD/EFI)" },
                "boot"));

            add(E(0xC0000098, "STATUS_FILE_INVALID",
                "Un fichier essentiel au démarrage est invalide (fichier de configuration de démarrage ou ci.dll).",
                new[] { "Configuration de démarrage endommagée", "Fichiers système corrompus" },
                new[] { "Reconstruire le démarrage (BCD/EFI)", "Réparer les fichiers système" },
                "boot", "sfc", "chkdsk"));

            add(E(0xC0000221, "STATUS_IMAGE_CHECKSUM_MISMATCH",
                "Un fichier système est corrompu (somme de contrôle incorrecte).",
                new[] { "Fichier système ou pilote corrompu", "Disque défaillant" },
                new[] { "Réparer les fichiers système", "Vérifier le disque" },
                "sfc", "chkdsk", "regback", "diskhealth"));

            // The code is written as a negative int, so it needs an unchecked cast. The cast keeps
            // the 32-bit pattern as a uint instead of throwing. The result is a value at or above
            // 0x80000000, so it sorts among the status codes.
            add(E(unchecked((uint)(-1073741288)), "STATUS_CANNOT_LOAD_REGISTRY_FILE",
                "Windows ne peut pas charger une ruche du registre (fichier SYSTEM ou SOFTWARE corrompu ou absent).",
                new[] { "Registre endommagé après un arrêt brutal ou une panne de disque" },
                new[] { "Restaurer le registre depuis la sauvegarde automatique (RegBack)",
                        "Vérifier le disque" },
                "regback", "chkdsk"));

            // Complément : catalogue détaillé embarqué (BsodData.cs). Il ne remplace pas
            // les entrées écrites à la main ci-dessus ; il prend la main pour les codes
            // inconnus, en utilisant les catégories (clés + indice matériel) et les gabarits.
            foreach (string line in BsodData.Lines)
            {
                // Each line has pipe-separated fields: [0] the hex code after a two-character
                // prefix, [1] the symbolic name, [2] a category key with an optional "/x" suffix,
                // and [3] an optional meaning. Lines with fewer than three fields are skipped.
                string[] f = line.Split('|');
                if (f.Length < 3)
                    continue;
                uint code;
                // Substring(2) drops the two-character prefix before the hex digits are parsed.
                // Digits that do not form a valid 32-bit hex number, such as nine significant
                // digits, make the whole line skipped rather than aborting the build.
                if (!uint.TryParse(f[0].Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                    continue;

                // The key may carry a hardware-hint suffix after a slash. For example, "DSK/h"
                // becomes key "DSK" with suffix 1, "DSK/H" gives 2, and any other letter gives 0.
                // With no slash, suffix stays -1, which later means "use the category's own Hw".
                string key = f[2];
                int suffix = -1;
                int slash = key.IndexOf('/');
                // The check needs slash greater than 0, so a slash in first position is not
                // treated as a suffix separator. The key is then used whole and will probably fall
                // back to KRN.
                if (slash > 0)
                {
                    char sx = key[slash + 1];
                    key = key.Substring(0, slash);
                    suffix = sx == 'h' ? 1 : sx == 'H' ? 2 : 0;
                }

                BsodCategory cat;
                // An unrecognised category key falls back to the KRN category. A typo in a data
                // line therefore still yields a usable card, with kernel-generic causes and steps.
                if (!BsodData.Categories.TryGetValue(key, out cat))
                    cat = BsodData.Categories["KRN"];

                BsodInfo info;
                // The card is built from the template only when the code is new. For a code that
                // already has a hand-written entry, this whole block is skipped, and the entry's
                // name, meaning, causes, steps and auto-fixes stay as written above.
                if (!d.TryGetValue(code, out info))
                {
                    info = new BsodInfo { Code = code, Name = f[1] };
                    // An empty or missing fourth field falls back to the category's short text
                    // plus the name turned readable. For example, name "FOO_BAR_ERROR" becomes "…
                    // (code foo bar error)."
                    info.Meaning = f.Length > 3 && f[3].Length > 0
                        ? f[3]
                        : cat.Short + " (code " + f[1].Replace('_', ' ').ToLowerInvariant() + ").";
                    // These arrays are shared with the category object rather than copied. Every
                    // code built from the same category points at the same Causes, Steps and
                    // AutoFixes instances.
                    info.Causes = cat.Causes;
                    info.Steps = cat.Steps;
                    info.AutoFixes = cat.AutoFixes;
                    d[code] = info;
                }

                // This runs for both new and existing entries, so hand-written entries also get
                // their category from the data. If the same code appears on several lines, the
                // last line sets Category and Hw.
                info.Category = cat.Key;
                // An explicit suffix overrides the category default. For example, "/H" sets Hw to
                // 2 even when the category's Hw is 0. With no suffix (-1), the category's value is
                // used.
                info.Hw = suffix >= 0 ? suffix : cat.Hw;
            }

            return d;
        }

        /// <summary>
        /// Counts the hand-written and data-derived entries together after the merge, with
        /// duplicate codes counted once.
        /// </summary>
        public static int Count { get { return Map.Count; } }

        /// <summary>
        /// Exact lookup only. It returns null rather than a generic card when the code is absent.
        /// Callers that always want something to show use Unknown, as Search does.
        /// </summary>
        public static BsodInfo Get(uint code)
        {
            BsodInfo b;
            return Map.TryGetValue(code, out b) ? b : null;
        }

        /// <summary>Fiche générique pour les codes non catalogués.</summary>
        public static BsodInfo Unknown(uint code)
        {
            // Creates a new card on every call and never adds it to the table. Count, All and
            // later Get calls are therefore unaffected, and two calls for the same code return
            // different instances. Category KRN and Hw 1 match the KRN fallback used in Build.
            return new BsodInfo
            {
                Code = code,
                Name = "CODE INCONNU",
                Category = "KRN",
                Hw = 1,
                Meaning = "Ce code d'arrêt est absent du catalogue (code récent ou rare) : voici les conseils valables pour tout écran bleu.",
                Causes = new[] { "Pilote, mémoire vive, disque ou fichiers système : les causes les plus fréquentes de tout écran bleu" },
                Steps = new[] { "Retirer le dernier pilote ou la dernière mise à jour installés",
                                "Réparer les fichiers système et vérifier le disque",
                                "Tester la mémoire vive" },
                AutoFixes = new[] { "sfc", "chkdsk", "drivers", "packages", "memory" }
            };
        }

        /// <summary>
        /// Returns a new list, so sorting it leaves the dictionary untouched. The elements are the
        /// same BsodInfo instances that Get and Search return.
        /// </summary>
        public static IEnumerable<BsodInfo> All()
        {
            var list = new List<BsodInfo>(Map.Values);
            // Compares as unsigned 32-bit values. 0x0000000A comes first and the 0xC0000000-range
            // status codes come last, rather than appearing negative.
            list.Sort(delegate(BsodInfo a, BsodInfo b) { return a.Code.CompareTo(b.Code); });
            return list;
        }

        /// <summary>Recherche par code hexadécimal (0xD1, D1…) ou par nom (DRIVER_IRQL…).</summary>
        public static BsodInfo Search(string text)
        {
            // Blank input, or input made only of spaces, returns null immediately. This is
            // different from an unknown code, which returns a generic card.
            if (string.IsNullOrWhiteSpace(text))
                return null;
            string q = text.Trim();
            uint code;
            // The "0x" prefix is removed in any letter case before parsing, so "0xD1", "0XD1" and
            // "D1" all try 0xD1.
            string hex = q.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? q.Substring(2) : q;
            // A hex parse alone is not enough. The text must also have had the prefix, or look
            // hex-like: 1 to 8 hex digits only. This lets a name such as "MEMORY" skip code
            // lookup, since it fails the parse. Names made only of hex letters, such as "BAD" or
            // "FACE", are still read as codes (0xBAD) and never reach the name search.
            if (uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code)
                && (q.StartsWith("0x", StringComparison.OrdinalIgnoreCase) || IsHexLike(q)))
            {
                BsodInfo ex = Get(code);
                // Once the text is accepted as a code, Search never returns null. An uncatalogued
                // code such as "0xDEAD" gets the generic Unknown card instead.
                return ex ?? Unknown(code);
            }
            // Spaces become underscores, so "page fault in nonpaged area" matches
            // PAGE_FAULT_IN_NONPAGED_AREA. Upper-casing uses the invariant culture, so it works
            // the same in every locale.
            string up = q.ToUpperInvariant().Replace(' ', '_');
            // An exact name match is tried over the whole table first. A full name wins even if
            // another entry's name also contains it as a substring.
            foreach (BsodInfo b in Map.Values)
            {
                if (b.Name == up)
                    return b;
            }
            // The substring pass returns the first hit in the dictionary's enumeration order.
            // "watchdog" matches CLOCK_WATCHDOG_TIMEOUT, DPC_WATCHDOG_VIOLATION and
            // SYNTHETIC_WATCHDOG_TIMEOUT, and only one of them is returned.
            foreach (BsodInfo b in Map.Values)
            {
                if (b.Name.Contains(up))
                    return b;
            }
            // Null here means the text was neither a code nor part of any name. This includes
            // prefixed text such as "0x" followed by ten digits, which overflows uint and is then
            // searched as a name.
            return null;
        }

        /// <summary>
        /// Decides whether bare text without a "0x" prefix should be treated as a code.
        /// Uri.IsHexDigit accepts 0-9, a-f and A-F. The limit of 8 characters matches the most
        /// digits a uint can hold.
        /// </summary>
        private static bool IsHexLike(string t)
        {
            foreach (char c in t)
            {
                if (!Uri.IsHexDigit(c))
                    return false;
            }
            // The length check comes after the loop, so an empty string returns false. Nine or
            // more hex digits also return false, which sends such text to the name search.
            return t.Length > 0 && t.Length <= 8;
        }
    }
}
