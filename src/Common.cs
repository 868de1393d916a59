using System.Security.AccessControl;

namespace SOLTATOR.CommonControl
{
    /// <summary>
    /// ファイル・フォルダを扱う共通部分
    /// </summary>
    public class Common
    {
        /// <summary>
        /// コンテキストメニューで選んだ時の種類
        /// </summary>
        public enum ContextMenuFileOperationFlag
        {
            /// <summary>
            /// コピー
            /// </summary>
            COPY = 0,
            /// <summary>
            /// 移動
            /// </summary>
            MOVE = 1,
            /// <summary>
            /// キャンセル
            /// </summary>
            CANCEL = 2,
            /// <summary>
            /// 削除
            /// </summary>
            DELETE = 3
        }

        /// <summary>
        /// マイネットワーク
        /// </summary>
        public const string MyNetwork = "マイ ネットワーク";
        /// <summary>
        /// ルートディレクトリ 何も入っていないと同じ意味
        /// </summary>
        public const string RootPath = "";

    }
}
