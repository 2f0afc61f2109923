/*
 * Runs a scripted rename check against the service, driven by command-line arguments. It opens the
 * binary named in Args[1] and flattens the node tree into a dictionary keyed by label paths. It
 * can list the engine's name suggestions, then prints the requested nodes. Each --at gesture is
 * resolved from a line and column to the symbol id of a rendered segment, and that id is renamed.
 * The tree is then walked again, and shown paths are re-mapped by node id before printing the
 * nodes a second time. All text collects in one StringBuilder that Ecrire emits once, so the order
 * of these steps is the order of the output.
 */
using System.Globalization;
using System.Text;
using Bookmarks;
using JallaNex.Decompiler.Service;
using JallaNex.Decompiler.Service.AspNetCore;
using JallaNex.Decompiler.Service.Contract;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace App.Core;

/// <summary>
/// Pilote le service pour vérifier un renommage de bout en bout, sans le risque d'une chaîne de
/// caractères tapée au clavier.
///
/// Le remplacement vise la LIGNE et la COLONNE exactes du texte rendu — jamais une chaîne : « Atteindre » existe en
/// plusieurs endroits d'une même ligne (un paramètre et une propriété), et remplacer la première
/// occurrence modifierait le mauvais. Le serveur, lui, ne reçoit qu'un identifiant de symbole.
/// </summary>
internal static class RenameWorkflow
{
    /// <summary>
    /// Args[0] is not read here: Args[1] is the binary path and options start at index 2. An
    /// unknown option, or an option missing its value, is skipped without any message.
    /// </summary>
    public static async Task<int> RunAsync(string[] Args)
    {
        // Every line is buffered here and written only by Ecrire. Even the early failure after
        // opening the document still prints what was gathered before it.
        StringBuilder Sortie = new();

        string Chemin = Args[1];
        List<string> Montres = new();
        List<RenameRequest> Gestes = new();
        bool Suggestions = false;
        string? FichierSortie = null;
        for (int I = 2; I < Args.Length; I++)
        {
            // The I + 1 check means a trailing "--show" with no value matches no branch and is
            // ignored.
            if (Args[I] == "--show" && I + 1 < Args.Length)
                Montres.Add(Args[++I]);
            else if (Args[I] == "--suggestions")
                Suggestions = true;
            else if (Args[I] == "--out" && I + 1 < Args.Length)
                FichierSortie = Args[++I];
            else if (Args[I] == "--at" && I + 1 < Args.Length)
            {
                // A malformed --at ends the run with exit code 2 before the service is opened, and
                // the message goes to stderr rather than to the buffer.
                RenameRequest? Geste = LireGeste(Args[++I]);
                if (Geste is null)
                {
                    Console.Error.WriteLine("--at attend « Objet.Méthode:ligne:colonne=NouveauNom ».");
                    return 2;
                }
                Gestes.Add(Geste);
            }
        }

        // Lines always end in '\n', whatever the platform's newline is.
        void Dire(string Texte = "") => Sortie.Append(Texte).Append('\n');

        using GatedDecompilerService Service = PathHelpers.OpenDecompilerService();

        // The "rename" capability is only reported, never checked: gestures are attempted either
        // way.
        ServiceInfo Capacites = await Service.GetInfoAsync();
        Dire(
            $"contrat {Capacites.ContractVersion} — capacités : {string.Join(", ", Capacites.Capabilities)}");
        Dire(
            $"renommage annoncé : {(Capacites.Capabilities.Contains("rename") ? "OUI" : "NON")}");

        Dire($"binaire : {Chemin}");
        Dire();

        OpenDocumentResponse Ouvert = await Service.OpenDocumentAsync(new OpenDocumentRequest { Path = Chemin });
        // An empty Error string means success; every response below is tested by the same
        // convention.
        if (Ouvert.Error != "")
        {
            Dire($"ÉCHEC {Ouvert.Error} : {Ouvert.Message}");
            return Ecrire(Sortie, FichierSortie, 1);
        }

        // Keys compare case-insensitively, so two labels that differ only in case share one entry,
        // and the later write during the walk wins.
        Dictionary<string, TreeNodeDto> Nodes = new(StringComparer.OrdinalIgnoreCase);
        await ExplorateurDeNoeud(Service, Ouvert.DocumentId, Ouvert.RootNodeId, Ouvert.DisplayName, Nodes);

        // Looks a node up by label path and renders it by its Id. It returns null for an unknown
        // key or a service error, so a label that changed after a rename misses until the map is
        // refreshed.
        async Task<CodeDto?> Rendre(string Cle)
        {
            if (!Nodes.TryGetValue(Cle, out TreeNodeDto? Noeud))
                return null;
            DecompileResponse Rendu = await Service.DecompileAsync(
                new DecompileRequest { DocumentId = Ouvert.DocumentId, NodeId = Noeud.Id });
            return Rendu.Error == "" ? Rendu.Code : null;
        }

        async Task MontreNoeud(string Etiquette, IEnumerable<string> Routines)
        {
            foreach (string Routine in Routines)
            {
                Dire($"----- {Etiquette} : {Routine} -----");
                CodeDto? Code = await Rendre(Routine);
                if (Code is null)
                {
                    Dire("(introuvable — le nœud a peut-être changé de LIBELLÉ après un renommage)");
                    Dire();
                    continue;
                }
                foreach (string Ligne in Code.Lines)
                    Dire(Ligne);
                Dire();
            }
        }

        // Renders every node in ordinal key order and asks for symbol info once per distinct
        // symbol id across the whole document. Because Vus is shared across nodes, a symbol seen
        // in several nodes is listed under the first key only.
        if (Suggestions)
        {
            // Une suggestion est un nom que le moteur PROPOSE, ce n'est jamais un nom appliqué.
            Dire("═══ SUGGESTIONS DU MOTEUR (nom ← origine) ═══");
            int AvecSuggestion = 0, Distincts = 0;
            HashSet<string> Vus = new(StringComparer.Ordinal);
            foreach (KeyValuePair<string, TreeNodeDto> P in Nodes.OrderBy(P => P.Key, StringComparer.Ordinal))
            {
                DecompileResponse Rendu = await Service.DecompileAsync(
                    new DecompileRequest { DocumentId = Ouvert.DocumentId, NodeId = P.Value.Id });
                if (Rendu.Error != "" || Rendu.Code is null) continue;

                foreach (CodeSegmentDto Seg in Rendu.Code.Segments)
                {
                    if (Seg.SymbolId.Length == 0 || !Vus.Add(Seg.SymbolId)) continue;
                    Distincts++;

                    SymbolInfoResponse Info = await Service.GetSymbolAsync(
                        new SymbolInfoRequest { DocumentId = Ouvert.DocumentId, SymbolId = Seg.SymbolId });
                    if (Info.Error != "" || Info.Suggestions.Length == 0) continue;

                    AvecSuggestion++;
                    Dire($"  {P.Key} :: {Info.Kind} « {Info.Name} »");
                    foreach (NameSuggestionDto S in Info.Suggestions)
                        Dire($"      « {S.Name} »   ← {S.Origin}   (priorité {S.Priority})");
                }
            }
            // Segments without a symbol id are not counted. For example, 40 distinct ids of which
            // 3 carry suggestions prints 3 out of 40.
            Dire($"  → {AvecSuggestion} symbole(s) porteur(s) de suggestion sur {Distincts} symbole(s) distinct(s).");
            Dire();
        }

        Dire("═══ AVANT ═══");
        Dire();
        await MontreNoeud("AVANT", Montres);

        foreach (RenameRequest Geste in Gestes)
        {
            Dire($"═══ GESTE : {Geste.Path} ligne {Geste.Line}, colonne {Geste.Column} → « {Geste.Nouveau} » ═══");
            if (!Nodes.TryGetValue(Geste.Path, out TreeNodeDto? Objet))
            {
                Dire($"! « {Geste.Path} » n'est pas dans l'arbre.");
                Dire();
                continue;
            }

            DecompileResponse Rendu = await Service.DecompileAsync(
                new DecompileRequest { DocumentId = Ouvert.DocumentId, NodeId = Objet.Id });
            if (Rendu.Error != "")
            {
                Dire($"! rendu impossible : {Rendu.Error} — {Rendu.Message}");
                Dire();
                continue;
            }
            CodeDto? Code = Rendu.Code;

            // The command line is 1-based, while segment lines and starts are 0-based:
            // "A.B:3:10=x" targets Lines[2], character index 9.
            int Li = Geste.Line - 1;
            int Co = Geste.Column - 1;
            if (Li < 0 || Li >= Code!.Lines.Length)
            {
                Dire("! ligne hors du texte rendu.");
                Dire();
                continue;
            }
            // The column is not range-checked here. A column off the line simply finds no segment
            // below, and Voir marks it as outside the line.
            Dire($"  texte visé : {Voir(Code.Lines[Li], Co)}");

            // A segment covers [Start, Start + Length) on its own line, and the first match is
            // taken. With Start 4 and Length 6, zero-based columns 4 to 9 match, which is 5 to 10
            // as typed.
            CodeSegmentDto? Segment = Code.Segments.FirstOrDefault(S =>
                S.Line == Li && Co >= S.Start && Co < S.Start + S.Length);
            if (Segment is null)
            {
                Dire("  ! REFUS : aucun segment ne couvre cette position.");
                Dire();
                continue;
            }

            string Sous = Code.Lines[Li].Substring(Segment.Start, Segment.Length);
            Dire(
                $"  segment    : « {Sous} »  rôle={Segment.Role}  SymbolId={(Segment.SymbolId.Length == 0 ? "(aucun)" : Segment.SymbolId)}");

            // Text with no symbol id is refused locally, and no rename request reaches the server.
            if (Segment.SymbolId.Length == 0)
            {
                Dire($"  ! REFUS : « {Sous} » ne désigne aucune entité connue du moteur — il n'est donc PAS renommé. " +
                     "(C'est la frontière de reconstruction, laissée visible.)");
                Dire();
                continue;
            }

            SymbolInfoResponse Info = await Service.GetSymbolAsync(
                new SymbolInfoRequest { DocumentId = Ouvert.DocumentId, SymbolId = Segment.SymbolId });
            if (Info.Error != "")
            {
                Dire($"  ! {Info.Error} : {Info.Message}");
                Dire();
                continue;
            }
            Dire($"  symbole    : {Info.Kind}, nom actuel « {Info.Name} », nom d'origine « {Info.DefaultName} », " +
                 $"renommé par l'utilisateur = {Info.UserRenamed}");
            Dire($"  porté par  : {Info.OwnerNodeId}");
            if (Info.Suggestions.Length == 0)
                Dire("  suggestions: (aucune — le moteur n'a rien inféré pour ce symbole)");
            else
                foreach (NameSuggestionDto S in Info.Suggestions)
                    Dire($"  suggestion : « {S.Name} »   ← {S.Origin}   (priorité {S.Priority})");

            // Only the symbol id and the new name are sent: the typed position never leaves this
            // process.
            RenameSymbolResponse Resultat = await Service.RenameSymbolAsync(
                new RenameSymbolRequest { DocumentId = Ouvert.DocumentId, SymbolId = Segment.SymbolId, NewName = Geste.Nouveau });

            if (Resultat.Error != "")
            {
                Dire($"  ! REFUS {Resultat.Error} : {Resultat.Message}");
                Dire($"    (le nom est resté « {Resultat.OldName} » — rien n'a été changé)");
            }
            else
            {
                Dire($"  → RENOMMÉ : « {Resultat.OldName} » devient « {Resultat.NewName} »");
                foreach (DiagnosticDto D in Resultat.Diagnostics)
                    Dire($"    [{D.Severity}] {D.Code} — {D.Message}");
            }
            Dire();
        }

        // The tree is walked again only when gestures were given, because a rename can change node
        // labels and therefore dictionary keys.
        if (Gestes.Count > 0)
        {
            // Un nom changé de libellé se retrouve GRÂCE À SON IDENTIFIANT, jamais par son nom.
            Dictionary<string, TreeNodeDto> Apres = new(StringComparer.OrdinalIgnoreCase);
            await ExplorateurDeNoeud(Service, Ouvert.DocumentId, Ouvert.RootNodeId, Ouvert.DisplayName, Apres);

            // A key present now but absent before is a new label. Matching it back by node Id
            // finds the label it replaced.
            List<KeyValuePair<string, TreeNodeDto>> Changes =
                Apres.Where(P => !Nodes.ContainsKey(P.Key)).ToList();
            if (Changes.Count > 0)
            {
                Dire("═══ ARBRE : libellés nouveaux (l'IDENTIFIANT, lui, n'a pas bougé) ═══");
                foreach (KeyValuePair<string, TreeNodeDto> P in Changes)
                {
                    KeyValuePair<string, TreeNodeDto> Ancien = Nodes.FirstOrDefault(Q => Q.Value.Id == P.Value.Id);
                    // Ancien.Key is null when no earlier node had that Id, which prints "(?)".
                    Dire($"  {Ancien.Key ?? "(?)"} → {P.Key}   [NodeId inchangé : {P.Value.Id}   origine={P.Value.NameOrigin}]");
                }
                Dire();
            }

            // Each shown path is re-mapped to its node's current label through the Id, so the
            // AFTER pass renders the same nodes. A path that was never in the old map is left
            // unchanged.
            for (int I = 0; I < Montres.Count; I++)
            {
                if (Nodes.TryGetValue(Montres[I], out TreeNodeDto? Objet))
                {
                    KeyValuePair<string, TreeNodeDto> Trouve = Apres.FirstOrDefault(Q => Q.Value.Id == Objet.Id);
                    if (Trouve.Key is not null) Montres[I] = Trouve.Key;
                }
            }
            // The maps are merged rather than replaced, so an old label still resolves. Rendering
            // goes through the node Id, so that label renders the same node.
            foreach (KeyValuePair<string, TreeNodeDto> P in Apres) Nodes[P.Key] = P.Value;
        }

        Dire("═══ APRÈS ═══");
        Dire();
        await MontreNoeud("APRÈS", Montres);

        await Service.CloseDocumentAsync(new CloseDocumentRequest { DocumentId = Ouvert.DocumentId });
        // The exit code is 0 here even if some gestures were refused; refusals appear only in the
        // text.
        return Ecrire(Sortie, FichierSortie, 0);
    }

    /// <summary>
    /// Un renommage à appliquer : une position du texte rendu, un nouveau libellé.
    ///
    /// C'est un geste de TEST, pas un geste d'édition : la position sert ici à tester le service en
    /// dehors de l'interface. Le serveur — lui — ne reçoit que l'identifiant du symbole.
    /// </summary>
    private sealed class RenameRequest
    {
        /// <summary>
        /// Path is a flattened label key, in the form built by ExplorateurDeNoeud.
        /// </summary>
        public string Path = "";
        public int Line, Column;   // 1-indexé
        public string Nouveau = "";
    }

    /// <summary>
    /// <c>Objet.Méthode:ligne:colonne=NouveauNom</c>. Le signe d'égalité retenu est le PREMIER : tout
    /// ce qui le suit est le nouveau nom.
    /// </summary>
    private static RenameRequest? LireGeste(string Texte)
    {
        // In "M.P:12:5=Nom=X", the first '=' splits off the target "M.P:12:5" and the new name
        // "Nom=X". Egal <= 0 rejects input with no '=' or with an empty target. An empty new name
        // is accepted and left to the server.
        int Egal = Texte.IndexOf('=');
        if (Egal <= 0) return null;

        string Visee = Texte[..Egal];
        string Nouveau = Texte[(Egal + 1)..];

        // Colons are searched from the right, so the path may itself contain ':'; only the last
        // two delimit line and column. A result of <= 0 rejects an empty path.
        int DeuxPoints = Visee.LastIndexOf(':');
        if (DeuxPoints <= 0) return null;
        int DeuxPointsPrecedent = Visee.LastIndexOf(':', DeuxPoints - 1);
        if (DeuxPointsPrecedent <= 0) return null;

        // Parsing uses the invariant culture and allows a sign, so a negative line parses here and
        // is refused later as outside the rendered text.
        if (!int.TryParse(Visee[(DeuxPointsPrecedent + 1)..DeuxPoints], NumberStyles.Integer, CultureInfo.InvariantCulture,
                          out int Ligne))
            return null;
        if (!int.TryParse(Visee[(DeuxPoints + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture,
                          out int Colonne))
            return null;

        return new RenameRequest
        {
            Path = Visee[..DeuxPointsPrecedent],
            Line = Ligne,
            Column = Colonne,
            Nouveau = Nouveau,
        };
    }

    /// <summary>
    /// Le texte, avec UN SEUL marqueur « ▸ » placé devant le caractère de la colonne visée.
    /// </summary>
    private static string Voir(string Texte, int Colonne)
    {
        // Colonne equal to Length is allowed and places the marker after the last character.
        if (Colonne < 0 || Colonne > Texte.Length)
            return $"«{Texte}» (colonne hors ligne)";
        return $"«{Texte[..Colonne]}▸{Texte[Colonne..]}»";
    }

    /// <summary>
    /// Returns the exit code it is given, so a caller can emit the output and return in one
    /// statement.
    /// </summary>
    private static int Ecrire(StringBuilder Sortie, string? FichierSortie, int Code)
    {
        string Texte = Sortie.ToString();

        // Un fichier, quand il est demandé, en plus de la sortie standard.
        if (FichierSortie is not null)
        {
            // The file is written as UTF-8 without a BOM. A write failure is not thrown; its
            // message is appended to the console text and the exit code stays the same.
            try { File.WriteAllText(FichierSortie, Texte, new UTF8Encoding(false)); }
            catch (Exception Ex) { Texte += $"\n(écriture de {FichierSortie} impossible : {Ex.Message})\n"; }
        }

        try
        {
            // Any console failure is swallowed, so the exit code is still returned.
            Console.Out.Write(Texte);
            Console.Out.Flush();
        }
        catch { /* console absente */ }

        return Code;
    }

    /// <summary>
    /// L'arbre, mis à plat, avec un CHEMIN qui ne porte que les LIBELLÉS.
    ///
    /// Les membres rangés sous un groupe (méthodes, propriétés, événements) portent aussi le libellé
    /// de leur groupe dans leur clé : deux membres de même nom dans des groupes distincts ne se
    /// heurtent donc pas.
    /// </summary>
    private static async Task ExplorateurDeNoeud(IDecompilerService Service, string DocumentId, string NodeId, string Chemin,
                                         Dictionary<string, TreeNodeDto> Plat)
    {
        GetChildrenResponse Enfants = await Service.GetChildrenAsync(
            new GetChildrenRequest { DocumentId = DocumentId, NodeId = NodeId });
        // A failed child listing ends only this branch of the walk; the rest of the tree is still
        // collected.
        if (Enfants.Error != "") return;

        foreach (TreeNodeDto Enfant in Enfants.Nodes)
        {
            // A procedure's key is Chemin + "." + its name. Under a node labelled "C", procedure
            // "P" becomes "C.P".
            if (NodeKinds.IsProcedure(Enfant.Kind))
                Plat[Chemin + "." + Enfant.Name] = Enfant;

            // Les membres sont sous un groupe : c'est lui qu'il faut ouvrir.
            if (NodeKinds.IsMemberGroup(Enfant.Kind))
            {
                // A member's key joins the group label with "_": under "C", member "M" of group
                // "G" becomes "C.G_M".
                GetChildrenResponse Membres = await Service.GetChildrenAsync(
                    new GetChildrenRequest { DocumentId = DocumentId, NodeId = Enfant.Id });
                foreach (TreeNodeDto Membre in Membres.Nodes)
                    Plat[Chemin + "." + Enfant.Name + "_" + Membre.Name] = Membre;
            }
            else if (Enfant.HasChildren)
            {
                // Un dossier ne compte pas dans le chemin ; tout autre nœud y met son nom.
                await ExplorateurDeNoeud(Service, DocumentId, Enfant.Id,
                              Enfant.Kind == "folder" ? Chemin : Enfant.Name, Plat);
            }
        }
    }
}
