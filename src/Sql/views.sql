-- Views that BudgetTreesService reads through AS("view"). Run at start; values are never inlined.

-- Lofted tonnage (t) of each rebar material node that has lofting records.
CREATE OR REPLACE VIEW v_rebarlaroutrecord_stat AS
SELECT t."ParentId", t."ObjectId", t."ObjectCode",
       CAST(SUM(r."Tonnage") / 1000 AS numeric) AS "Quantity"
FROM "BudgetTrees" t
JOIN "RebarLaroutRecord" r ON r."BMMId" = t."BMMId" AND r."MaterialId" = t."ObjectId" AND NOT r."IsDeleted"
WHERE t."Type" = 6 AND t."MaterialBigType" = 2
GROUP BY t."ParentId", t."ObjectId", t."ObjectCode";

-- Each rebar material node with its budget (t), what its lofting records cover, what they leave,
-- and the outbound quantity of the material in the section as shares of the budget. The
-- warehouse fills Specifications, SingleLength and RiceWeight.
CREATE OR REPLACE VIEW v_budgettrees_rebars AS
SELECT t."ParentId", t."BVId", t."ObjectId" AS "MaterialId", t."ObjectCode" AS "Code",
       CAST(NULL AS text) AS "Specifications", CAST(0 AS numeric) AS "SingleLength", CAST(0 AS numeric) AS "RiceWeight",
       CAST(COALESCE(o.quantity / NULLIF(r.weight, 0), 0) AS numeric) AS "OperatorCoe",
       CAST(COALESCE(r.weight / NULLIF(t."Quantity", 0), 0) AS numeric) AS "PlanUsedCoe",
       CAST(COALESCE(o.quantity / NULLIF(t."Quantity", 0), 0) AS numeric) AS "StockoutCoe",
       t."Quantity",
       CAST(COALESCE(r.bars, 0) AS numeric) AS "CompleteNum",
       CAST(COALESCE(r.length, 0) AS numeric) AS "CompleteLength",
       CAST(COALESCE(r.weight, 0) AS numeric) AS "CompleteWeight",
       CAST(COALESCE(r.theoretical - r.bars, 0) AS numeric) AS "RemainingNum",
       CAST(COALESCE(r.length * (1 - r.bars / NULLIF(r.theoretical, 0)), 0) AS numeric) AS "RemainingLength",
       CAST(t."Quantity" - COALESCE(r.weight, 0) AS numeric) AS "RemainingWeight"
FROM "BudgetTrees" t
LEFT JOIN (
    SELECT "BMMId", "MaterialId", CAST(SUM("RootNumber") AS numeric) AS bars, CAST(SUM("TheoreticaRoots") AS numeric) AS theoretical,
           SUM("TotalSize") AS length, SUM("Tonnage") / 1000 AS weight
    FROM "RebarLaroutRecord" WHERE NOT "IsDeleted" GROUP BY "BMMId", "MaterialId"
) r ON r."BMMId" = t."BMMId" AND r."MaterialId" = t."ObjectId"
LEFT JOIN (
    SELECT "BMMId", "MaterialId", SUM("Quantity") AS quantity FROM "MonthStatOfMaterials" GROUP BY "BMMId", "MaterialId"
) o ON o."BMMId" = t."BMMId" AND o."MaterialId" = t."ObjectId"
WHERE t."Type" = 6 AND t."MaterialBigType" = 2;
