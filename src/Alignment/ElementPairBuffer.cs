using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Alignment
{
    /// <summary>
    /// 요소 쌍 목록과 인덱스/레벨 값을 보관하는 클래스
    /// </summary>
    public class ElementPairBuffer
    {
        /// <summary>
        /// 요소 쌍의 리스트 (가변 배열)
        /// </summary>
        private readonly List<KeyValuePair<ElementId, ElementId>> _elementPairs =
            new List<KeyValuePair<ElementId, ElementId>>();

        /// <summary>
        /// 시작 인덱스
        /// </summary>
        private int _startIndex = 0;

        /// <summary>
        /// 끝 인덱스
        /// </summary>
        private int _endIndex = 0;

        /// <summary>
        /// 레벨 값
        /// </summary>
        private int _level = 0;

        /// <summary>
        /// 요소 쌍을 반환
        /// </summary>
        public List<KeyValuePair<ElementId, ElementId>> ElementPairs => _elementPairs;

        /// <summary>
        /// 시작 인덱스를 반환/설정
        /// </summary>
        public int StartIndex
        {
            get => _startIndex;
            // Stored unchecked, so negatives or values past the ElementPairs count are kept;
            // nothing ties this index to that list.
            set => _startIndex = value;
        }

        /// <summary>
        /// 끝 인덱스를 반환/설정
        /// </summary>
        public int EndIndex
        {
            get => _endIndex;
            // Accepted even when smaller than StartIndex, so callers must keep the two in order.
            set => _endIndex = value;
        }

        /// <summary>
        /// 레벨 값을 반환/설정
        /// </summary>
        public int Level
        {
            get => _level;
            // Any integer is stored as given; it starts at 0.
            set => _level = value;
        }
    }
}
