/*
 * Resizes the cells of the GridLayoutGroup on the same object every frame. Given the group's
 * padding and spacing, constraintCount cells exactly span one dimension of a target RectTransform,
 * and the other dimension comes from a width-to-height ratio. Awake caches the group, which
 * RequireComponent keeps present.
 */
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using UnityEngine;
using UnityEngine.UI;

namespace Telbenix.Client
{
    [RequireComponent(typeof(GridLayoutGroup))]
    public sealed class GridAutoSize : SerializedMonoBehaviour
    {
        public enum FitType
        {
            BY_WIDTH = 0,
            BY_HEIGHT = 1,
        }

        [OdinSerialize] private readonly RectTransform _targetRegionRectTransform;
        [OdinSerialize] private readonly FitType _fitType;
        /// <summary>
        /// Cell width divided by cell height; the default of 1 gives square cells.
        /// </summary>
        [OdinSerialize] private readonly float _widthPerHeight = 1f;

        private GridLayoutGroup _gridLayoutGroup;

        private void Awake()
        {
            _gridLayoutGroup = GetComponent<GridLayoutGroup>();
        }

        private void Update()
        {
            var targetRegionRectTransform = _targetRegionRectTransform;

            switch (_fitType)
            {
                case FitType.BY_WIDTH:
                {
                    // Example: width 1000, left and right padding of 10 each, spacing 20 and 3
                    // columns give (1000 - 20 - 40) / 3, about 313.3 wide. With a ratio of 1.5,
                    // the height is about 208.9.
                    var cellSize = (targetRegionRectTransform.rect.width
                                    - _gridLayoutGroup.padding.left - _gridLayoutGroup.padding.right
                                    - (_gridLayoutGroup.spacing.x * (_gridLayoutGroup.constraintCount - 1))) /
                                   _gridLayoutGroup.constraintCount;
                    _gridLayoutGroup.cellSize = new Vector2(cellSize, cellSize / _widthPerHeight);
                    break;
                }

                case FitType.BY_HEIGHT:
                {
                    // Same calculation along the vertical axis; the width is then the height times
                    // the ratio.
                    var cellSize = (targetRegionRectTransform.rect.height
                                    - _gridLayoutGroup.padding.top - _gridLayoutGroup.padding.bottom
                                    - (_gridLayoutGroup.spacing.y * (_gridLayoutGroup.constraintCount - 1))) /
                                   _gridLayoutGroup.constraintCount;
                    _gridLayoutGroup.cellSize = new Vector2(cellSize * _widthPerHeight, cellSize);
                    break;
                }
            }
        }
    }
}
