namespace JallaNex.Decompiler.Service.Contract
{
    /// <summary>Genres de classes du navigateur d'objets. <see cref="Class"/> est la valeur par défaut.</summary>
    public static class BrowsableClassKinds
    {
        /// <summary>
        /// These are wire strings: a constant can be renamed freely, but changing a value changes
        /// the contract.
        /// </summary>
        public const string Class = "class";

        public const string Module = "module";

        public const string Interface = "interface";

        public const string Enum = "enum";

        public const string Coclass = "coclass";

        /// <summary>
        /// Serialized as usertype, one word with no hyphen, unlike the member kinds.
        /// </summary>
        public const string UserType = "usertype";

        /// <summary>Bag global du projet du document.</summary>
        public const string Globals = "globals";

        /// <summary>Formulaire (<c>.frm</c>).</summary>
        public const string Form = "form";

        /// <summary>Contrôle utilisateur (<c>.ctl</c>).</summary>
        public const string UserControl = "usercontrol";
    }
}
