namespace Yolo.PlanLibrary.Meta
{
    // Values fit in a byte (the plan library stores them so); int-backed, as GenerateComponent.ParseCountry tests an int. 1-13 follow the program-prediction model's one-hot order;
    // 10 (United States) is the Country default of Plan Fit and Plan Generate.
    // Of names sharing a value, ToString() prints the first declared: the labels the components show.
    public enum Country
    {
        /// <summary>
        /// 0 is the enum default, so a Country that is never set reads as Other.
        /// </summary>
        Other = 0,
        Kazakhstan = 1,
        France = 2,
        Indonesia = 3,
        Japan = 4,
        Colombia = 5,
        Italy = 6,
        Dubai = 7,
        Hungary = 8,
        SouthAfrica = 9,
        USA = 10,
        United_States = 10,
        UnitedStates = 10,
        Philippines = 11,
        SaudiArabia = 12,
        Singapore = 13,
        Netherlands_and_Belgium = 14,
        NL = 14,
        Germany = 15,
        DE = 15,
        United_Kingdom_or_Ireland = 16,
        UK = 16,
        Other_British_Isle = 17,
        Sweden = 18,
        Austria = 19,
        /// <summary>
        /// Belgium is separate from Netherlands_and_Belgium (14). CustomSettings.SetCountry maps
        /// only NL, DE and UK to their own flags.
        /// </summary>
        Belgium = 20,
        Switzerland = 21,
        Denmark = 22,
        Norway = 23,
        Spain = 24,
        Canada = 25,
        Ireland = 26
    }
}
