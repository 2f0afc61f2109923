/*
 * Builds the third-party notice text, appends an audit of the application's base directory,
 * optionally saves the report to a file, then prints it and returns an exit code. The audit lists
 * binaries that no notice covers, then notices with no matching file.
 */
using App.Icons;

namespace App.Core;

internal static class NoticeAudit
{
    public static int Run(string[] args)
    {
        // The second argument is the output path unless it starts with "--". For example, ["x",
        // "out.txt"] saves to out.txt, and ["x", "--all"] saves nothing.
        string? outputPath = args.Length >= 2 && !args[1].StartsWith("--") ? args[1] : null;

        var report = new System.Text.StringBuilder();
        report.Append(ThirdPartyNotices.BuildNoticeDocument());

        // L'audit se lit depuis ce que le produit livre, pas depuis le texte ci-dessus : une
        // redistribution retirée de l'image ne doit pas continuer d'y viser un fichier.
        string baseDirectory = AppContext.BaseDirectory;
        string[] unlisted = ThirdPartyNotices.FindUnlistedBinaries(baseDirectory);
        report.AppendLine();
        report.AppendLine(new string('=', 78));
        report.AppendLine("AUDIT DU DOSSIER REDISTRIBUÉ : " + baseDirectory);
        report.AppendLine(new string('=', 78));
        if (unlisted.Length == 0)
        {
            report.AppendLine("  Aucun binaire redistribué n'échappe aux mentions ci-dessus.");
        }
        else
        {
            report.AppendLine("  " + unlisted.Length + " fichier(s) redistribué(s) que AUCUNE mention ne couvre :");
            foreach (string file in unlisted) report.AppendLine("    ! " + file);
            report.AppendLine("  Chacun doit recevoir sa mention (ou être reconnu comme code du produit) avant toute distribution.");
        }

        string[] unmatched = ThirdPartyNotices.GetUnmatchedComponentNames(baseDirectory);
        if (unmatched.Length != 0)
        {
            report.AppendLine();
            report.AppendLine("MENTIONS SANS FICHIER CORRESPONDANT (information, pas un défaut) :");
            foreach (string component in unmatched) report.AppendLine("    ~ " + component);
            report.AppendLine("  Ces composants ne sont pas dans ce paquet. La boîte « À propos » ne les montre");
            report.AppendLine("  pas ; la table les garde parce qu'une autre construction les redistribue.");
        }

        string text = report.ToString();
        if (outputPath is not null)
        {
            // This writes UTF-8 without a byte-order mark. A failed write is reported in the
            // printed text and does not stop the run.
            try { System.IO.File.WriteAllText(outputPath, text, new System.Text.UTF8Encoding(false)); }
            catch (Exception ex) { text += "\n(écriture de " + outputPath + " impossible : " + ex.Message + ")\n"; }
        }

        // Console failures are ignored, so the exit code still reflects the audit.
        try { Console.Out.Write(text); Console.Out.Flush(); } catch { }
        // Only uncovered binaries make the result 1. Unmatched notices are informational and do
        // not affect it.
        return unlisted.Length != 0 ? 1 : 0;
    }
}
