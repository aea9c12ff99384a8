/*
 * Empty class with a private static instance field and constructor.
 */
using UnityEngine;

public class CityPlanner {

	private static CityPlanner instance;

	public CityPlanner(){

	}
}
