/*
 * Spawns a grid of drifting watermark marks that survives scene loads. Calls to Validate compile
 * only where DNO_PLAYTEST is defined. When no Watermark exists yet, Validate instantiates the
 * DataHub's watermarkPrefab.
 */
using System.Collections.Generic;
using System.Diagnostics;
using DataProcessors;
using UnityEngine;

namespace UI
{
	public class Watermark : MonoBehaviour
	{
		[SerializeField]
		private GameObject _markPrefab;

		[SerializeField]
		private float _movespeed;
		
		[SerializeField]
		private RectTransform _watermarksParent;

		[SerializeField]
		private int _rowsAmount = 10;

		[SerializeField]
		private int _countPerRow = 3;

		private int _spawnIndex;
		
		private float _spawnOffsetV;

		private float _spawnOffsetH;

		private Dictionary<int, RectTransform> _marks;

		[Conditional("DNO_PLAYTEST")]
		public static void Validate()
		{
			if (FindObjectOfType<Watermark>() != null)
			{
				return;
			}
			
			DataHub hub = FindObjectOfType<DataHub>();
			if (hub == null || hub.watermarkPrefab == null)
			{
				return;
			}
			Instantiate(hub.watermarkPrefab);
		}

		public void Awake()
		{
			// The parent's size is split into equal cells and even rows shift half a cell: a
			// 900-wide parent with 3 per row puts row 0 at 150, 450, 750 and row 1 at 0, 300, 600.
			_spawnOffsetV = _watermarksParent.rect.height / _rowsAmount;
			_spawnOffsetH = _watermarksParent.rect.width / _countPerRow;

			_marks = new Dictionary<int, RectTransform>();
			int index = 0;
			for (int i = 0; i < _rowsAmount; i++)
			{
				for (int j = 0; j < _countPerRow; j++)
				{
					RectTransform mark = Instantiate(_markPrefab, _watermarksParent).GetComponent<RectTransform>();
					
					var pos = mark.anchoredPosition;
					pos.x = _spawnOffsetH * j + (i % 2 == 0 ? _spawnOffsetH / 2 : 0);
					pos.y = _spawnOffsetV * i;
					
					mark.anchoredPosition = pos;
					
					_marks.Add(index, mark);
					index++;
				}
			}
			
			DontDestroyOnLoad(gameObject);
		}

		private void LateUpdate()
		{
			foreach (var mark in _marks)
			{
				var pos = mark.Value.anchoredPosition;
				pos.x += _movespeed * Time.unscaledDeltaTime;
				// Marks slide right at _movespeed in unscaled time, so timeScale does not affect
				// them. Once a mark's x, less its width, passes the parent's width, it wraps to 0.
				if (pos.x - mark.Value.rect.width > _watermarksParent.rect.width)
				{
					pos.x = 0;
				}

				mark.Value.anchoredPosition = pos;
			}
		}
	}
}
