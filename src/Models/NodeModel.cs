using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DaltaZo.Models
{
    /// <summary>
    /// 節点モデル
    /// </summary>
    public class NodeModel
    {
        /// <summary>
        /// 一意のID
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>
        /// 節点が属する平面のID
        /// </summary>
        public Guid PlaneId { get; set; }

        /// <summary>
        /// 平面ローカル座標系でのX座標 (m)
        /// </summary>
        public double X { get; set; }

        /// <summary>
        /// 平面ローカル座標系でのY座標 (m)
        /// </summary>
        public double Y { get; set; }

        /// <summary>
        /// 節点が属する平面への参照（内部利用）
        /// </summary>
        [JsonIgnore]
        public PlaneModel? Plane { get; set; }

        /// <summary>
        /// この節点に直接接続しているすべての中心線のリスト
        /// </summary>
        [JsonIgnore]
        public List<LineModel> ConnectedLines { get; set; } = new List<LineModel>();

        /// <summary>
        /// シリアライズ用の接続状態のIDリスト
        /// </summary>
        public List<Guid> ConnectedLineIds { get; set; } = new List<Guid>();

        /// <summary>
        /// 節点の構造的タイプ
        /// </summary>
        public NodeType Type { get; set; }

        /// <summary>
        /// 節点（ジョイント部）の表示フラグ。既定で表示する。
        /// </summary>
        public bool IsVisible { get; set; } = true;

        /// <summary>X軸方向の移動をロックするか</summary>
        public bool IsLockedX { get; set; } = false;

        /// <summary>Y軸方向の移動をロックするか</summary>
        public bool IsLockedY { get; set; } = false;

        /// <summary>
        /// T字両側から伸ばされて長さ調整された壁の構造的繋がりをロック（緑色）するかどうか
        /// </summary>
        public bool IsTeeInterlocked { get; set; } = false;

        /// <summary>この節点の結合状態に関する制約・警告メッセージ</summary>
        public List<string> Constraints { get; set; } = new List<string>();
    }
}
