/*
 * Plain data classes that carry map objects (groups, point signs, tracks, shapes and routed
 * directions), together with search requests and results, coordinate records, fill patterns and a
 * linked object tree. They hold only public fields and constructors. The constructors allocate
 * nested records and fixed-size arrays so callers can set nested fields straight after
 * construction, and some of them set drawing defaults. Several classes keep an array beside a
 * separate count field (pMtp/nMtp, punit/nUnit, pdwList/nList), and nothing here keeps the two in
 * step. tagOApiObjTree links siblings through pNext and children through pChild, while
 * tagOApiTreeMgr chains its own entries both forwards and backwards.
 */
namespace DrarazoCLI
{
    /// <summary>
    /// Group record; idObj, idParent, idLayer and idGis recur on the sign, track, shape and
    /// directions records, so all of them can be placed under a parent the same way.
    /// </summary>
    public class tagOApiObjGroup
    {
        public uint idObj;
        public uint idParent;
        public int idLayer;
        public int idGis;

        public string strName;
        public int nChild;
        public int nAllChild;

        public byte bLoadOk;
        public byte bSaveMerge;     /* 保存时与服务器中数据合并 */
        public byte bGroup;
        public byte bAutoLoad;

        public byte iShowLevel;
        public byte iShowLevelBak;
        public byte iShowLevelMax;
        public byte bShare;
        public byte bReadOnly;
        public byte bNotHotId;
        public byte bRelate;        /* 相关性 */

        public uint dwBind;         /* 绑定用户 */
        public uint dwBindCheck;    /* 绑定检验和 */

        public byte bLink;          /* 链接类型, 为0本地，为1远程 */
        public byte bLinkAutoCheck; /* 是否自动检查 */
        public string strLink;      /* 链接地址 */
        public uint biChildiOverlay;

        /// <summary>
        /// Only bAutoLoad gets a non-zero start value; every other flag starts at 0 and strName and
        /// strLink start as null.
        /// </summary>
        public tagOApiObjGroup()
        {
            bAutoLoad = 1;
        }
    }

    /// <summary>
    /// Point object placed at lat/lng, with its picture, text styling and event settings held in
    /// three nested records.
    /// </summary>
    public class tagOApiMapSign
    {
        public uint idObj;
        public uint idParent;
        public int idLayer;
        public int idGis;
        public string strName;
        public string pstrComment;

        public double lat;
        public double lng;
        public byte bRealLl;
        public int iAltitude;
        public uint iTime;
        public byte bEditMode;

        public byte iOverlayIdx;
        public byte iTxtShowSta;
        public byte iTxtShowStaSet;

        public tagSignPic pic;

        public byte iTxtType;
        public byte iShowLevel;
        public byte iShowLevelBak;
        public byte iShowLevelMax;
        public byte bTimeUncertain;

        public tagMapSignExtInfo ei;

        public tagMapSignEvent mse;

        /// <summary>
        /// The nested records are created here, so pic, ei and mse are never null after
        /// construction and their fields can be written at once.
        /// </summary>
        public tagOApiMapSign()
        {
            ei = new tagMapSignExtInfo();
            mse = new tagMapSignEvent();
            pic = new tagSignPic();
        }

        public class tagSignPic
        {
            public byte iSignAlignFlag;
            public byte iSignPicNum;
            public byte iPicScale;
            public int iSignPic;
            public uint dwSignClr;

            public byte iSignPicNumOffx;
            public byte iSignPicNumOffy;
            public byte iSignPicNumClr;
            public byte iSignPicNumSize;
        }

        public class tagMapSignExtInfo
        {
            public string strFontName;
            public byte bShowComment;
            public byte bCommentAlign;
            public byte bFontZoomWithMap;
            public byte bFontWithBox;
            public byte iFontAlpha;
            public byte bFontEffect;
            public byte bFontBkStyle;

            public byte nFontBindLevel;
            public byte nFontMinLevel;
            public byte nFontMaxLevel;

            public int iFontSize;
            public uint dwFontClr;
            public uint dwFontBkClr;
            public float fFontRotateAngle;
            public byte bNoHotFontEvent;

            public long idExt;
            /// <summary>
            /// Fixed ten-slot backup list, allocated by the constructor below; the slots start at
            /// 0.
            /// </summary>
            public long[] idExtBak;

            public byte bExtEditable;
            public int nExtDataLen;
            public string strExtTypeName;
            public byte bExtMapShow;
            public byte bExtMapThumb;
            public byte bExtMapZoom;
            public byte nExtMapBindLevel;
            public byte nExtMapMinLevel;
            public byte nExtMapMaxLevel;
            public byte nExtMapAlpha;
            public float fMapRotateAngle;
            public byte bNoHotMapEvent;
            public int nExtMapWidth;
            public int nExtMapHeight;
            public float fXScale;
            public float fYScale;

            public tagMapSignExtInfo()
            {
                idExtBak = new long[10];
            }
        }

        public class tagMapSignEvent
        {
            public uint nRadius;
            public uint dwShowClr;
        }
    }

    /// <summary>
    /// One vertex shared by tracks and shapes; clw holds a start and end width for the segment.
    /// </summary>
    public class tagOApiMapTrackPoint
    {
        public double lat;
        public double lng;
        public int time;
        public int iAltitude;

        public double dCadBulge;
        public int iCadRet;

        public tagCadLwpLineWidth clw;

        /// <summary>
        /// The arguments come longitude first, while the fields list latitude first: new
        /// tagOApiMapTrackPoint(116.4, 39.9, 50) sets lng 116.4, lat 39.9 and iAltitude 50, so
        /// swapping the first two arguments silently swaps the coordinates; time stays 0.
        /// </summary>
        public tagOApiMapTrackPoint(double dLng, double dLat, int iAlt)
        {
            clw = new tagCadLwpLineWidth();
            lat = dLat;
            lng = dLng;
            iAltitude = iAlt;
        }

        /// <summary>
        /// Leaves lat, lng and altitude at 0 but still allocates clw, so both constructors give a
        /// usable width record.
        /// </summary>
        public tagOApiMapTrackPoint()
        {
            clw = new tagCadLwpLineWidth();
        }

        public class tagCadLwpLineWidth
        {
            public float fWidStart;
            public float fWidEnd;
        }
    }

    public class tagOApiMapTrack
    {
        public uint idObj;
        public uint idParent;
        public int idLayer;
        public int idGis;
        public string strName;
        public string pstrComment;

        public byte iTrackType;
        public byte iOverlayIdx;
        public byte bRealLl;
        public byte iShowLevel;

        public byte iShowLevelBak;
        public byte iShowLevelMax;

        public byte bShowName;
        public byte bEdit;

        public uint dwAltitudeColor;

        public byte iCustomType1;
        public byte iCustomType2;
        public byte iCustomType3;
        public byte iCustomType4;

        public int dwCustom1;
        public int dwCustom2;

        /// <summary>
        /// nMtp is stored apart from pMtp.Length; code that reads the points must set both, because
        /// neither is derived from the other here.
        /// </summary>
        public tagOApiMapTrackPoint[] pMtp;
        public int nMtp;

        public tagOApiMapTrackDraw mtd;

        /// <summary>
        /// Allocates the drawing record and sets line alpha 50, width 3 and colour 0xFF0000; circle
        /// colour, circle width, show type, line type and bClose stay 0.
        /// </summary>
        public tagOApiMapTrack()
        {
            mtd = new tagOApiMapTrackDraw();
            mtd.iLineAlpha = 50;
            mtd.iLineWidth = 3;
            mtd.dwLineClr = 0xFF0000;
        }

        public class tagOApiMapTrackDraw
        {
            public uint dwLineClr;
            public uint dwCircleClr;
            public int iLineWidth;
            public byte iCircleWidth;
            public byte iLineAlpha;
            public byte iShowType;
            public byte iLineType;
            public byte bClose;
        }
    }

    public class tagOApiMapShape
    {
        public uint idObj;
        public uint idParent;
        public int idLayer;
        public int idGis;

        /// <summary>
        /// Same array-plus-count pairing as on tracks, using the same vertex type.
        /// </summary>
        public tagOApiMapTrackPoint[] pMtp;
        public int nMtp;

        public string strName;
        public string pstrComment;

        public byte iShowFlag;
        public byte iOverlayIdx;
        public byte bRealLl;

        public double dStartAngle;
        public double dEndAngle;
        public byte iLineWidth;
        public byte iLineAlpha;
        public byte iLineType;
        public byte iAreaAlpha;

        public byte bEditMode;
        public byte iShowLevel;
        public byte iShowLevelBak;
        public byte iShowLevelMax;
        public int iFillType;
        public int iFillSubType;
        public ushort iOuterRgnIdx; //外围需要遮蔽的区域索引0-3 
        public uint dwLineClr;
        public uint dwAreaClr;
        public uint dwFillPattern;
        public uint dwFillChgClr;
        public float fFillRotate;
        public float fFillScale;
        public float fFillOffsetX;
        public float fFillOffsetY;

        /// <summary>
        /// Starts both line and area at alpha 50 and colour 0xFF0000 with line width 1; angles,
        /// fill settings and iOuterRgnIdx start at 0.
        /// </summary>
        public tagOApiMapShape()
        {
            iLineAlpha = 50;
            iAreaAlpha = 50;
            iLineWidth = 1;
            dwLineClr = 0xFF0000;
            dwAreaClr = 0xFF0000;
        }
    }

    public class tagOApiLatLng
    {
        public double lat;              ///< vertical coordinate, the same as Latitude.  纬度
        public double lng;              ///< horizontal coordinate, the same as Longitude   经度

        /// <summary>
        /// Zeroing here gives the same values the fields would already have by default.
        /// </summary>
        public tagOApiLatLng()
        {
            lat = 0;
            lng = 0;
        }
    }

    /// <summary>
    /// One step of a route; strSubTitle pairs with nSubCount and llList with nLl, and none of these
    /// arrays is allocated here.
    /// </summary>
    public class tagOApiMapDirectionsUnit
    {
        public string strTitle;         ///< the title of the direction summary
        public string[] strSubTitle;    ///< the detail of the direction summary
        public int nSubCount;           ///< the detail count of the direction summary
        public short iType;             ///< the type of the turn, include the left turn, right turn, etc
        public int nLl;

        public tagOApiLatLng[] llList;
    }

    public class tagOApiMapDirections
    {
        public uint idObj;
        public uint idParent;
        public int idLayer;
        public int idGis;
        public string strName;
        public string pstrComment;

        /// <summary>
        /// Route steps; nUnit is kept beside the array rather than read from its length.
        /// </summary>
        public tagOApiMapDirectionsUnit[] punit;
        public int nUnit;

        public string strTitle;         /// title of the direction
        public string strDirStart;      /// start title of the direction
        public string strDirEnd;        /// end title of the direction

        public tagMapDirectionsSrh dirSrh;

        public byte bEdit;
        public byte iLineWidth;
        public byte iLineAlpha;
        public uint dwLineClr;

        public string strGroup;
        public byte iExportFlag;

        public byte iOverlayIdx;
        public byte bRealLl;
        public byte iShowLevel;
        public byte iShowLevelBak;
        public byte iShowLevelMax;

        /// <summary>
        /// Creates the search record and sets the route line to width 7, alpha 60 and colour 0xFF;
        /// bEdit and the level fields stay 0.
        /// </summary>
        public tagOApiMapDirections()
        {
            dirSrh = new tagMapDirectionsSrh();
            dwLineClr = 0xFF;
            iLineWidth = 7;
            iLineAlpha = 60;
        }

        public class tagMapDirectionsSrh
        {
            public tagOApiLatLng mpStart;
            public tagOApiLatLng mpEnd;
            public tagOApiLatLng[] mpVia;

            public int iDirMode;

            /// <summary>
            /// mpVia gets eight slots, but each slot is null until a tagOApiLatLng is put there,
            /// whereas mpStart and mpEnd are ready to fill.
            /// </summary>
            public tagMapDirectionsSrh()
            {
                mpStart = new tagOApiLatLng();
                mpEnd = new tagOApiLatLng();
                mpVia = new tagOApiLatLng[8];
                iDirMode = 0;
            }
        }
    }

    /// <summary>
    /// Identifies one object by type and ids, plus the iDataLen length field.
    /// </summary>
    public class tagOApiObjIdItem
    {
        public int iDataLen;
        public int iObjType;
        public uint idObj;

        public uint idParent;
        public int idLayer;
        public int idGis;
    }

    /// <summary>
    /// Search request: iObjType, idParent and bNoChild narrow the scope, iMaxCnt caps the results,
    /// and strSrhTxt or iSrhValue give the value sought.
    /// </summary>
    public class tagOApiObjectSrhReqCli
    {
        public int iReqVer;
        public int iSrhOpt;

        public int iObjType;
        public uint idParent;
        public uint idShapeSelect;
        public byte bNoChild;
        public int iMaxCnt;

        public string strSrhTxt;
        public int iSrhValue;
        public byte bNoCase;
    }

    /// <summary>
    /// One search hit: an object id and its type.
    /// </summary>
    public class tagOApiObjectSrhResCli
    {
        public uint idObj;
        public int iObjType;
    }

    /// <summary>
    /// Pairs a map coordinate (lng, lat, bReal) with an x/y coordinate.
    /// </summary>
    public class tagOApiRelatePoint
    {
        public double lng;
        public double lat;
        public byte bReal;

        public double x;
        public double y;
    }

    public class tagDrarazoLatlngCli
    {
        public double lat;
        public double lng;
        public byte bReal;
    }

    public class tagOphotoMapPicCli
    {
        public long idPic;
        public uint tmPhoto;
        public double lat;
        public double lng;
        public int iAction;
        public int iTmp;
    }

    /// <summary>
    /// oll is not allocated and stays null until assigned; strArea holds eight entries that start
    /// as null.
    /// </summary>
    public class tagDrarazoGeoDecodeCli
    {
        public tagDrarazoLatlngCli oll;
        public int nLevel;
        public string[] strArea;

        public tagDrarazoGeoDecodeCli()
        {
            strArea = new string[8];
        }
    }

    public class tagOApiItemList
    {
        public uint idObj;
        public int iType;
        public string strName;
    }

    /// <summary>
    /// pdwList is not allocated here; nList is meant to give how many entries it holds.
    /// </summary>
    public class tagOApiObjChageHdrCli
    {
        public int iVer;
        public int iFlag;
        public int nList;
        public uint[] pdwList;
    }

    /// <summary>
    /// Holds two coordinate pairs, each with its own real flag (bReal, bReal2), plus the map level
    /// and type.
    /// </summary>
    public class tagWinMapInfoCli
    {
        public double lng;
        public double lat;
        public byte bReal;
        public double x_lng;
        public double y_lat;
        public byte bReal2;
        public int iMapLevel;
        public int iMapType;
    }

    public class tagOApiPixelInfoCli
    {
        public double dMeterX;
        public double dMeterY;
        public int iLevel;
    }

    /// <summary>
    /// hash is left null, and nInfoLen sits beside strInfo as a separate length field.
    /// </summary>
    public class tagOApiSysCoorInfoCli
    {
        public int iCoorType;
        public byte[] hash;
        public int nInfoLen;
        public string strInfo;
    }

    public class tagOApiShapeFillCadPatUnitCli
    {
        public double dAngle;       // 填充线相对的旋转角度-逆时针
        public double dxOrg;        // 填充线的开始角点
        public double dyOrg;
        public double dxDelta;      // 线段总偏移
        public double dyDelta;
        public int nDash;           // dList节点线段和空白数

        public double[] dDashList;  // 线段和空白长度 + 表示线段 - 表示空白
    }

    public class tagOApiShapeFillCadPatItemCli
    {
        public string strName;
        public string strComment;
        public double dDefaultScale; // 推荐比例		1 ~ 100
        public uint id;

        /// <summary>
        /// Unlike the other arrays here, this one has no count field, so its length is the only
        /// count.
        /// </summary>
        public tagOApiShapeFillCadPatUnitCli[] pSfcpu;
    }

    /// <summary>
    /// Has a slot for each object kind beside iObjType; siblings follow pNext and children follow
    /// pChild, and each chain ends at null.
    /// </summary>
    public class tagOApiObjTree
    {
        public int iObjType;
        public tagOApiMapSign pSign;
        public tagOApiMapTrack pTrack;
        public tagOApiMapShape pShape;
        public tagOApiMapDirections pDir;
        public tagOApiObjGroup pGroup;

        public tagOApiObjTree pNext;
        public tagOApiObjTree pChild;
    }

    /// <summary>
    /// Doubly linked through pNext and pFront, with nChild stored rather than computed, so
    /// inserting or removing an entry means updating both links and the count by hand.
    /// </summary>
    public class tagOApiTreeMgr
    {
        public tagOApiObjTree treeNode;

        public int nChild;
        public tagOApiTreeMgr pNext;
        public tagOApiTreeMgr pFront;
    }
}
