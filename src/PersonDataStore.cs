/*
 * Holds the appearance sets for people, built from texture variants, palettes, default colours and
 * group data. DataStoreManager indexes each PersonInfo by m_name, so names must be unique across
 * all person stores.
 */
using UnityEngine;

public class PersonDataStore : DataStore
{
    public PersonInfo[] m_personInfo;

    [System.Serializable]
    public class PersonInfo
    {
        public string m_name;
        /// <summary>
        /// Each face or clothing part has an array of texture variants, and several parts are
        /// paired with a separate mask array.
        /// </summary>
        public Texture2D[] m_head;
        public Texture2D[] m_headMask;
        public Texture2D[] m_hair;
        public Texture2D[] m_hairMask;
        public Texture2D[] m_eyes;
        public Texture2D[] m_eyeBrows;
        public Texture2D[] m_mouth;
        public Texture2D[] m_moustaches;
        public Texture2D[] m_moustachesMask;
        public Texture2D[] m_nose;
        public Texture2D[] m_glasses;
        public Texture2D[] m_shirt;
        public Texture2D[] m_shirtMask;
        public CitizenData.Gender m_gender;
        public CitizenData.SocialGroup m_socialGroup;
        public ColorPalette m_shirtPalette;
        public ColorPalette m_hatPalette;
        public ColorPalette m_skinPalette;
		public ColorPalette m_hairPalette;
		/// <summary>
		/// Default colours are written as 8-bit channel values divided by 255, which gives Unity's
		/// 0 to 1 range, and an alpha of 255/255 is fully opaque.
		/// </summary>
		public Color m_skinColor = new Color(243f / 255f, 187f / 255f, 129f / 255f, 255f / 255f);
		public Color m_hairColor = new Color(54f / 255f, 22f / 255f, 0f / 255f, 255f / 255f);
        public Color m_shirtColor = new Color(255f / 255f, 0f / 255f, 0f / 255f, 255f / 255f);
        public Color m_hatColor = new Color(255f / 255f, 0f / 255f, 0f / 255f, 255f / 255f);
		public bool m_internalOnly;
    }
}
