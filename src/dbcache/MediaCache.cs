/*
 * Maps a media id to a stored access path by building a ConfigMode key from a category folder, the
 * id and a file extension, where the folder and extension both come from the category code given
 * to the constructor. For example, code "3" with id "abc" gives the key face.abc.jpg. All reads
 * and writes go through a ConfigMode created without a user id, so the cache keys carry no user
 * prefix.
 */
using System;
using dravaza.sdk.win.dbcache;


namespace dravaza.sdk.win.DBCache
{
    /// <summary>
    /// 媒体文件使用
    /// 基于ConfigMode的封装，简化get方法
    /// </summary>
    public class MediaCache
    {
        /// <summary>
        /// The constructor's switch compares category codes as strings.
        /// </summary>
        public const string IMAGE_PHOTO = "1";
        public const string IMAGE_PIC= "2";
        public const string IMAGE_LOGO = "3";
        public const string VOICE = "4";
        public const string VIDEO = "5";
        private string cacheDir = "";
        /// <summary>
        /// Codes that set no extension, including unknown ones, keep png.
        /// </summary>
        private string format = "png";
        private ConfigMode dbcache = null;
        public MediaCache(string caty)
        {
            dbcache = new ConfigMode();
            String dirname = "";
            IMApplication app = IMApplication.Instance();
            switch (caty)
            {
                // Logo and photo map to the same folder and extension, so one id gives the same
                // key under either code.
                case IMAGE_LOGO:
                    dirname = "face";
                    format = "jpg";
                    break;
                case IMAGE_PHOTO:
                    dirname = "face";
                    format = "jpg";
                    break;
                case IMAGE_PIC:
                    dirname = "receive";
                    format = "png";
                    break;
                case VOICE:
                    dirname = "receive";
                    format = "amr";
                    break;
                case VIDEO:
                    dirname = "receive";
                    format = "mp4";
                    break;
                // Unknown codes store under receive with png.
                default:
                    dirname = "receive";
                    break;
            }
            cacheDir = dirname;
        }

        /// <summary>
        /// 获取访问路径
        /// </summary>
        /// <param name="key"></param>
        public string get(string key)
        {
            // A missing key returns an empty string.
            return dbcache.get(cacheDir + "." + key + "." + format);
        }

        /// <summary>
        /// 存储访问路径
        /// </summary>
        /// <param name="key"></param>
        /// <param name="url"></param>
        public void set(string key, string url)
        {
            string k = cacheDir + "." + key + "." + format;
            // add returns without writing when the key is already cached, so changing an existing
            // path needs update.
            if (dbcache.exist(k))
            {
                dbcache.update(k, url);
            }
            else
            {
                dbcache.add(k, url);
            }

        }
    }
}
