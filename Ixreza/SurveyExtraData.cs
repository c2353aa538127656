/*
 * Describes a fixed five-question survey with display names and holds the per-question integer
 * answers. GetQuestionName returns an empty string for indexes outside 0–4, and GetValue returns
 * -1 when no answers are set or the index is out of range.
 */
namespace Ixreza
{
    public class SurveyExtraData
    {
        public static int GetValuesCount()
        {
            return 5;
        }

        public static int GetPointsCount()
        {
            return 5;
        }

        /// <summary>
        /// The valid indexes 0 to 4 match the count of 5 returned above.
        /// </summary>
        public static string GetQuestionName(int field)
        {
            switch (field)
            {
                case 0:
                    return "Calidad del tratamiento";
                case 1:
                    return "Tiempo de Espera";
                case 2:
                    return "Trato Recibido";
                case 3:
                    return "Precio";
                case 4:
                    return "Atención del personal";
            }
            return "";
        }
        public int[] values;

        public int GetValue(int field)
        {
            if (values != null && field >= 0 && field < values.Length)
                return values[field];
            return -1;
        }
    }
}
