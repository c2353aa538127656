/*
 * Declares the recommendation item type and a static list of five predefined items. Each item's
 * html holds whatever Base.GetPath returns for a .json file name. The list is built once, the
 * first time RecomendationsList is touched.
 */
using System.Collections.Generic;

namespace Ixreza.Models
{
    public class RecomendationInfo
    {

        // Datos para BD local
        public int order = -1;

        //--------------------
        // - Parámetros de envío al servidor
        //--------------------
        public string name = "";
        public string title = "";
        public string html = "";
        /// <summary>
        /// Items default to visible; the list below switches this off for one item only.
        /// </summary>
        public bool visible = true;
    }

    public class RecomendationsList
    {
        /// <summary>
        /// The static initializer calls Base.GetPath five times. An exception there surfaces as a
        /// TypeInitializationException on first use of the class.
        /// </summary>
        public static List<RecomendationInfo> recomendations = new List<RecomendationInfo>()
        {
            new RecomendationInfo()
            {
                // Orders run 1 to 4 for the visible items. The hidden legal notice uses 100, so it
                // sorts after them.
                order = 1,
                name = "osteopatia",
                title = "Osteopatía",
                html = Base.GetPath("osteopatia.json")
            },

            new RecomendationInfo()
            {
                order = 2,
                name = "par-biomecanico",
                title = "Par Biomecánico",
                html = Base.GetPath("biomecanico.json")
            },

            new RecomendationInfo()
            {
                order = 3,
                name = "terapia-craneo",
                title = "Terapia Craneo-Sacral",
                html = Base.GetPath("craneo.json")
            },

            new RecomendationInfo()
            {
                order = 4,
                name = "kinesiologia",
                title = "Kinesiología",
                html = Base.GetPath("kinesiologia.json")
            },

            new RecomendationInfo()
            {
                order = 100,
                name = "lopd",
                title = "Aviso Legal",
                html = Base.GetPath("LOPD_Ixreza.json"),
                visible = false
            }
        };
    }
}
