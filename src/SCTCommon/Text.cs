using System.Globalization;

namespace SCTCommon
{
    /// <summary>Texte affiché en français ou en anglais selon la langue de l'interface.</summary>
    public sealed class Text
    {
        private readonly string _en;

        private Text(string fr, string en)
        {
            Fr = fr;
            _en = en;
        }

        /// <summary>Version française, utilisée aussi dans les noms de config et les logs.</summary>
        public string Fr { get; }

        public static Text Of(string fr, string en) => new Text(fr, en);

        /// <summary>Le texte français quand la culture d'interface courante est française, sinon l'anglais.</summary>
        public static string Pick(string fr, string en)
        {
            return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "fr" ? fr : en;
        }

        public override string ToString() => Pick(Fr, _en);
    }
}
