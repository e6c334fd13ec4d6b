/*
 * Restricts MVC controller discovery to non-abstract types assignable to a given base type.
 * Register replaces every existing ControllerFeatureProvider on the application part manager with
 * a single SbcControllerFeatureProvider, so only this filter decides which types become
 * controllers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.Extensions.DependencyInjection;

namespace Alrinor.Spider.BusinessCenter.Http
{
	public sealed class SbcControllerFeatureProvider : ControllerFeatureProvider
	{
		private readonly Type _baseType;

		public SbcControllerFeatureProvider(Type baseType)
		{
			this._baseType = baseType;
		}

		protected override bool IsController(TypeInfo typeInfo)
		{
			return this._baseType.IsAssignableFrom(typeInfo)
				&& base.IsController(typeInfo)
				&& !typeInfo.IsAbstract;
		}

		public static IMvcBuilder Register(IMvcBuilder builder, TypeInfo type)
		{
			return builder
				.ConfigureApplicationPartManager(apm =>
				{
					// ToList copies the matches first so the loop does not modify the collection
					// it is enumerating.
					IEnumerable<ControllerFeatureProvider> toRemove = apm.FeatureProviders.OfType<ControllerFeatureProvider>().ToList();
					foreach (ControllerFeatureProvider p in toRemove)
					{
						apm.FeatureProviders.Remove(p);
					}

					apm.FeatureProviders.Add(new SbcControllerFeatureProvider(type));
				});
		}
	}
}
